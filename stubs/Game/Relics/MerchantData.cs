// Stand-in for the game's MerchantData: only what the plugin calls, reads by name or patches.
public class MerchantData { }
