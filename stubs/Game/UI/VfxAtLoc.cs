// Stand-in for the game's VfxAtLoc: a visual effect prefab and where on a character it plays.
using UnityEngine;

public class VfxAtLoc
{
    public enum Location
    {
        None
    }

    public GameObject vfxPrefab;
    public Location location;

    public VfxAtLoc()
    {
    }

    public VfxAtLoc(VfxAtLoc source, Location location)
    {
        vfxPrefab = source?.vfxPrefab;
        this.location = location;
    }
}
