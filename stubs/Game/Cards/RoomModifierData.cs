// Stand-in for the game's RoomModifierData: a room modifier of a character or upgrade; its fields are set by name.
public class RoomModifierData
{
    public string descriptionKey;
    public int paramInt;
}
