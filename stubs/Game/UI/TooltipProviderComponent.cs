// Stand-in for the game's TooltipProviderComponent: holds the tooltip a UI element shows.
using UnityEngine;

public class TooltipProviderComponent : MonoBehaviour
{
    public string title;
    public string body;
    public TooltipDesigner.TooltipDesignType designType;
    public bool showOnHover = true;
    public TooltipSide tooltipSide;

    public void SetTooltipLocalized(string title, string body, TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Design01, bool showOnHover = true)
    {
        this.title = title;
        this.body = body;
        this.designType = designType;
        this.showOnHover = showOnHover;
    }

    public void SetTooltipSide(TooltipSide side)
    {
        tooltipSide = side;
    }
}
