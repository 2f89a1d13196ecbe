// Stand-in for the game's CardUpgradeState: only what the plugin calls, reads by name or patches.
public class CardUpgradeState { }
