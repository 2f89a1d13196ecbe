// Stand-in for the game's RelicManager: only what the plugin calls, reads by name or patches.
public class RelicManager 
{
    public void CharacterAdded() { }
    public void GetEnemyStatAdjustmentsFromAllRelics() { }
    public void GetEnemyStatusEffectAdjustmentsFromAllRelics() { }
}
