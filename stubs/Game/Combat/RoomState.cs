// Stand-in for the game's RoomState: only what the plugin calls, reads by name or patches.
public class RoomState { }
