// Stand-in for the game's CardTriggerEffectData: only what the plugin calls, reads by name or patches.
public class CardTriggerEffectData { }
