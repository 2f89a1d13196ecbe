// Stand-in for the game's PopupNotificationUI: only what the plugin calls, reads by name or patches.
public class PopupNotificationUI { }
