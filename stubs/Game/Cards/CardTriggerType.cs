// Stand-in for the game's CardTriggerType: only what the plugin calls, reads by name or patches.
public enum CardTriggerType { }
