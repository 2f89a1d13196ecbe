// Stand-in for the game's RoomModifierData: only what the plugin calls, reads by name or patches.
public class RoomModifierData { }
