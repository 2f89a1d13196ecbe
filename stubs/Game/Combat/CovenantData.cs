// Stand-in for the game's CovenantData: a covenant is relic data.
public class CovenantData : RelicData
{
}
