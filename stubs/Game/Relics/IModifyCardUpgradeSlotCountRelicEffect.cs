// Stand-in for the game's IModifyCardUpgradeSlotCountRelicEffect: only what the plugin calls, reads by name or patches.
public interface IModifyCardUpgradeSlotCountRelicEffect { }
