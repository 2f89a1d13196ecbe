// Stand-in for the game's CharacterData: only what the plugin calls, reads by name or patches.
public class CharacterData 
{
    public void GetStartingStatusEffectText() { }
    public void GetSubtypes() { }
}
