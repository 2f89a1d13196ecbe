// Stand-in for the game's CardSelectionBehaviour: the hand's play state of the card being played.
public class CardSelectionBehaviour
{
    public bool playingCard;
    public bool focusedDefaultCard;

    public bool IsPlayingCard() => playingCard;

    public void OnPlayingCardBegin(bool immediate)
    {
        playingCard = true;
    }

    public void OnPlayingCardEnd(bool immediate)
    {
        playingCard = false;
    }

    public void FocusDefaultCard(bool immediate)
    {
        focusedDefaultCard = true;
    }
}
