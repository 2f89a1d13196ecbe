// Stand-in for the game's SpawnPoint: a place in a room that holds at most one character.
public class SpawnPoint
{
    public RoomState roomOwner;
    public Team.Type team;
    public CharacterState characterState;

    public RoomState GetRoomOwner() => roomOwner;

    public CharacterState GetCharacterState() => characterState;
}
