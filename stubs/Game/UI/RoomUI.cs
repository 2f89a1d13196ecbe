// Stand-in for the game's RoomUI: the display of the battle rooms; selects a room and centres its characters.
using System.Collections;
using UnityEngine;

public class RoomUI : MonoBehaviour
{
    public int selectedRoomIndex;
    public RoomState lastCenteredRoom;

    public IEnumerator SetSelectedRoom(int roomIndex, bool instant)
    {
        selectedRoomIndex = roomIndex;
        yield break;
    }

    public IEnumerator CenterCharacters(RoomState room, bool instant, bool skipSpawnPointShift, bool waitForAnimation)
    {
        lastCenteredRoom = room;
        yield break;
    }
}
