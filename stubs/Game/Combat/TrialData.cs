// Stand-in for the game's TrialData: only what the plugin calls, reads by name or patches.
public class TrialData { }
