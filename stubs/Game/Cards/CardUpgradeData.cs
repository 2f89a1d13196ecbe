// Stand-in for the game's CardUpgradeData: only what the plugin calls, reads by name or patches.
public class CardUpgradeData { }
