// Stand-in for the game's CompendiumSectionCards: only what the plugin calls, reads by name or patches.
public class CompendiumSectionCards 
{
    public void InitializeImpl() { }
}
