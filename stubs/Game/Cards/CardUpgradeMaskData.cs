// Stand-in for the game's CardUpgradeMaskData: only what the plugin calls, reads by name or patches.
public class CardUpgradeMaskData { }
