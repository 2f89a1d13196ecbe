// Stand-in for the game's GoldScoreModifierDisplay: only what the plugin calls, reads by name or patches.
public class GoldScoreModifierDisplay { }
