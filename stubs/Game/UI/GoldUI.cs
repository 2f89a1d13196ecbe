// Stand-in for the game's GoldUI: the HUD gold counter.
public class GoldUI : HudCountUI
{
}
