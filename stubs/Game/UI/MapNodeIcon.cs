// Stand-in for the game's MapNodeIcon: the icon object of a map node.
using UnityEngine;

public class MapNodeIcon : MonoBehaviour
{
}
