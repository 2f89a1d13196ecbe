// Stand-in for the game's MerchantScreenContent: only what the plugin calls, reads by name or patches.
public class MerchantScreenContent { }
