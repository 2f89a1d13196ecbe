// Stand-in for the game's RoomManager: the battle's rooms, bottom floor first, the pyre room last.
using System.Collections;
using System.Collections.Generic;

public class RoomManager
{
    public List<RoomState> rooms = new List<RoomState>();
    public RoomUI roomUI;
    public bool roomSelectionEnabled = true;
    public int unitOrderChecks;

    public int GetNumRooms() => rooms.Count;

    public RoomState GetRoom(int roomIndex) => roomIndex >= 0 && roomIndex < rooms.Count ? rooms[roomIndex] : null;

    public RoomState GetPyreRoom() => rooms.Count > 0 ? rooms[rooms.Count - 1] : null;

    public RoomUI GetRoomUI() => roomUI;

    public void EnableRoomSelection(bool enable = true)
    {
        roomSelectionEnabled = enable;
    }

    public IEnumerator HandleRoomUnitOrderPossiblyChanged()
    {
        unitOrderChecks++;
        yield break;
    }
}
