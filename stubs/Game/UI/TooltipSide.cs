// Stand-in for the game's TooltipSide: which side of its owner a tooltip opens on.
public enum TooltipSide
{
    Bottom
}
