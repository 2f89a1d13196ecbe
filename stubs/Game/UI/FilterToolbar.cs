// Stand-in for the game's FilterToolbar: the compendium filter toolbar with its search filter.
using UnityEngine;

public class FilterToolbar : MonoBehaviour
{
    public SearchFilterUI searchFilterUI;
}
