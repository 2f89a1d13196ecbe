// Stand-in for the game's CharacterStatAdjustment: only what the plugin calls, reads by name or patches.
public class CharacterStatAdjustment { }
