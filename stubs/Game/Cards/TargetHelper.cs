// Stand-in for the game's TargetHelper: narrows an effect's candidate targets to its team and to the picked character.
using System.Collections.Generic;

public static class TargetHelper
{
    public static void CollectTargets(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool isTesting)
    {
        Team.Type team = effectState.GetTargetTeamType();
        if (team != 0)
        {
            cardEffectParams.targets.RemoveAll(target => target != null && (target.GetTeamType() & team) == 0);
        }
        TargetMode mode = effectState.GetTargetMode();
        if (mode == TargetMode.Single || mode == TargetMode.DropTargetCharacter || mode == TargetMode.Character || mode == TargetMode.CharacterIgnoreRange)
        {
            CheckTargetsOverride(effectState, cardEffectParams.targets, cardEffectParams.dropLocation, cardEffectParams.overrideTargetCharacter);
        }
    }

    public static bool CheckTargetsOverride(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation, CharacterState overrideTargetCharacter)
    {
        CharacterState picked = overrideTargetCharacter ?? dropLocation?.GetCharacterState();
        if (picked == null || !targets.Contains(picked))
        {
            return false;
        }
        targets.Clear();
        targets.Add(picked);
        return true;
    }
}
