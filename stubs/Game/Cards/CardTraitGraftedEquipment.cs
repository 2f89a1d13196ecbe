// Stand-in for the game's CardTraitGraftedEquipment: the grafted-equipment trait, created by class name.
public class CardTraitGraftedEquipment : CardTraitState
{
}
