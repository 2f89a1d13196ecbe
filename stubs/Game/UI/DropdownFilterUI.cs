// Stand-in for the game's DropdownFilterUI: a dropdown filter with its selected index.
using UnityEngine;

public class DropdownFilterUI : MonoBehaviour
{
    public int selectedIndex;
}
