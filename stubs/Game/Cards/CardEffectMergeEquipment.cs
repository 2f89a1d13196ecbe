// Stand-in for the game's CardEffectMergeEquipment: only what the plugin calls, reads by name or patches.
public class CardEffectMergeEquipment { }
