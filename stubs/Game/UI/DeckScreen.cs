// Stand-in for the game's DeckScreen: only what the plugin calls, reads by name or patches.
public class DeckScreen
{
    public enum Mode { }
    public class Params { }
    public class CardInfo { }
    public void CollectCardsForMode() { }
    public void ConfirmSelectedCard() { }
    public void HandleCardFocusInput() { }
    public void Setup() { }
    public void UpdateSelected() { }
}
