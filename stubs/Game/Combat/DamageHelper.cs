// Stand-in for the game's DamageHelper: only what the plugin calls, reads by name or patches.
public class DamageHelper { }
