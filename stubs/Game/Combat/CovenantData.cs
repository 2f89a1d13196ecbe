// Stand-in for the game's CovenantData: only what the plugin calls, reads by name or patches.
public class CovenantData { }
