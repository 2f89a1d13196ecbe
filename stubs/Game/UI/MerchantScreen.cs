// Stand-in for the game's MerchantScreen: only what the plugin calls, reads by name or patches.
public class MerchantScreen { }
