// Stand-in for the game's BalanceData: only what the plugin calls, reads by name or patches.
public class BalanceData
{
    public class TimingData { }
}
