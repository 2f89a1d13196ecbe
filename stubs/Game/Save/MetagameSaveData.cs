// Stand-in for the game's MetagameSaveData: only what the plugin calls, reads by name or patches.
public class MetagameSaveData 
{
    public void ResetWinStreakForTrueFinalBossMaxAscensionRandom() { }
    public void TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak() { }
}
