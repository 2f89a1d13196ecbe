// Stand-in for the game's RoomManager: only what the plugin calls, reads by name or patches.
public class RoomManager { }
