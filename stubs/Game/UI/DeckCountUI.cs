// Stand-in for the game's DeckCountUI: the HUD deck button with its card count.
public class DeckCountUI : HudCountUI
{
}
