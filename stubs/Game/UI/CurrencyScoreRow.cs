// Stand-in for the game's CurrencyScoreRow: only what the plugin calls, reads by name or patches.
public class CurrencyScoreRow { }
