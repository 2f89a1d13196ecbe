// Stand-in for the game's CompendiumSectionCards: the logbook's card section with its filter toolbar.
using UnityEngine;

public class CompendiumSectionCards : MonoBehaviour
{
    public FilterToolbar filterToolbar;
    public bool initialized;

    public void InitializeImpl()
    {
        initialized = true;
        if (filterToolbar != null)
        {
            filterToolbar.gameObject.SetActive(true);
        }
    }
}
