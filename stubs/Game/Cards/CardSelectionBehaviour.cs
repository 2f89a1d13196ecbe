// Stand-in for the game's CardSelectionBehaviour: only what the plugin calls, reads by name or patches.
public enum CardSelectionBehaviour { }
