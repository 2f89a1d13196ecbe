// Stand-in for the game's CardManager: only what the plugin calls, reads by name or patches.
public class CardManager
{
    public class AddCardUpgradingInfo { }
    public void GetUpgradedCardState() { }
    public void ProcessAddCardUpgrades() { }
    public void SelectCardFromHand() { }
}
