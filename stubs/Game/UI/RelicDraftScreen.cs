// Stand-in for the game's RelicDraftScreen: only what the plugin calls, reads by name or patches.
public class RelicDraftScreen 
{
    public void SkipDraft() { }
}
