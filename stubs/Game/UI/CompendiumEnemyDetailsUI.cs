// Stand-in for the game's CompendiumEnemyDetailsUI: only what the plugin calls, reads by name or patches.
public class CompendiumEnemyDetailsUI 
{
    public void Clear() { }
    public void GetCharacterSinDetails() { }
    public void Set() { }
}
