// Stand-in for the game's RoomUI: only what the plugin calls, reads by name or patches.
public class RoomUI { }
