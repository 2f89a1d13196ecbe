// Stand-in for the game's CompendiumSectionEnemies: only what the plugin calls, reads by name or patches.
public class CompendiumSectionEnemies 
{
    public void RefreshPage() { }
}
