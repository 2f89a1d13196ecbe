// Stand-in for the game's TooltipGenerator: only what the plugin calls, reads by name or patches.
public class TooltipGenerator 
{
    public void GetCharacterPreviewTooltips() { }
    public void GetStatusEffectStacksAddedByCovenant() { }
}
