// Stand-in for the game's HeroManager: only what the plugin calls, reads by name or patches.
public class HeroManager 
{
    public void SetHeroBlessings() { }
    public void SetSpawnPattern() { }
}
