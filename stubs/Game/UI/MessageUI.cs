// Stand-in for the game's MessageUI: only what the plugin calls, reads by name or patches.
public class MessageUI { }
