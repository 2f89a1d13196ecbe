// Stand-in for the game's ScenarioData: only what the plugin calls, reads by name or patches.
public class ScenarioData 
{
    public void GetEnemyRelicData() { }
    public void GetTitanTrialSin() { }
}
