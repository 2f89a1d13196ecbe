// Stand-in for the game's BossState: a boss's action groups and its current attack phase.
using System.Collections.Generic;

public class BossState
{
    public enum AttackPhase
    {
        Standard,
        TrueFinalBossRelentless
    }

    public List<ActionGroupData> actionGroups;
    public AttackPhase attackPhase;

    public BossState(List<ActionGroupData> actionGroups)
    {
        this.actionGroups = actionGroups ?? new List<ActionGroupData>();
    }

    public void AdvanceToAttackPhase(AttackPhase phase)
    {
        attackPhase = phase;
    }
}
