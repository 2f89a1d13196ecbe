// Stand-in for the game's RewardScreen: only what the plugin calls, reads by name or patches.
public class RewardScreen 
{
    public void DoSkip() { }
}
