// Stand-in for the game's MutatorData: a run mutator, held as relic data.
public class MutatorData : RelicData
{
}
