// Stand-in for the game's SearchFilterUI: the search box of a filter toolbar.
using UnityEngine;

public class SearchFilterUI : MonoBehaviour
{
}
