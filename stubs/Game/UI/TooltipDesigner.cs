// Stand-in for the game's TooltipDesigner: the tooltip design kinds.
public class TooltipDesigner
{
    public enum TooltipDesignType
    {
        Design01,
        TextOnly
    }
}
