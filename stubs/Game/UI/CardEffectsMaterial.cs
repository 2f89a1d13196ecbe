// Stand-in for the game's CardEffectsMaterial: the layer count of the card art effect material.
public class CardEffectsMaterial
{
    public const int NUM_LAYERS = 6;
}
