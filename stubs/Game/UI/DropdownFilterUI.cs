// Stand-in for the game's DropdownFilterUI: only what the plugin calls, reads by name or patches.
public class DropdownFilterUI { }
