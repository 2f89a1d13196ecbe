// Stand-in for the game's CombatFeederRules: which units are food or feeders, by registered subtype keys.
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Food and feeder checks ask whether any living unit has a subtype key in the matching static
/// list; RunFoodRules does nothing.
/// </summary>
public static class CombatFeederRules
{
    public static List<string> foodSubtypeKeys = new List<string>();
    public static List<string> feederSubtypeKeys = new List<string>();

    public static bool GetAnyFoodUnits(List<CharacterState> units) => AnyWithSubtype(units, foodSubtypeKeys);

    public static bool GetAnyFeederUnits(List<CharacterState> units) => AnyWithSubtype(units, feederSubtypeKeys);

    public static IEnumerator RunFoodRules(SaveManager saveManager, CombatManager combatManager,
        StatusEffectManager statusEffectManager, List<CharacterState> foodUnits, List<CharacterState> feederUnits,
        int numFeedings, CardState sourceCard, CharacterState eater, Team.Type feederTeam)
    {
        yield break;
    }

    private static bool AnyWithSubtype(List<CharacterState> units, List<string> keys)
    {
        if (units == null)
        {
            return false;
        }
        foreach (CharacterState unit in units)
        {
            if (unit == null || !unit.IsAlive)
            {
                continue;
            }
            foreach (SubtypeData subtype in unit.GetSubtypes())
            {
                if (subtype != null && keys.Contains(subtype.Key))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
