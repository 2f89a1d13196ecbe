// Stand-in for the game's ShinyShoe.DLC: the game's downloadable content packs.
namespace ShinyShoe
{
    public enum DLC
    {
        None
    }
}
