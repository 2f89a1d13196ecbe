// Stand-in for the game's CardTraitAddCardUpgradeOnMoonPhase: only what the plugin calls, reads by name or patches.
public class CardTraitAddCardUpgradeOnMoonPhase { }
