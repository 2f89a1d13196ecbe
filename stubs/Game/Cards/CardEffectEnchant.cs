// Stand-in for the game's CardEffectEnchant: gives its status effects to units in the room; only its name is used.
public class CardEffectEnchant : CardEffectBase
{
}
