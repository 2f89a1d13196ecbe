// Stand-in for the game's CovenantState: only what the plugin calls, reads by name or patches.
public class CovenantState { }
