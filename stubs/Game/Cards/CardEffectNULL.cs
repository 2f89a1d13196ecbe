// Stand-in for the game's CardEffectNULL: the effect that does nothing, created by class name.
public class CardEffectNULL : CardEffectBase
{
}
