// Stand-in for the game's CharacterUIMeshBase: the base of a character's displayed mesh.
using UnityEngine;

public class CharacterUIMeshBase : MonoBehaviour
{
}
