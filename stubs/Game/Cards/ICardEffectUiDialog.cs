// Stand-in for the game's ICardEffectUiDialog: marks card effects that open a choice for the player.
public interface ICardEffectUiDialog
{
}
