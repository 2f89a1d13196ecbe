// Stand-in for the game's CombatManager: only what the plugin calls, reads by name or patches.
public class CombatManager
{
    public enum Phase { }
    public class ApplyDamageToTargetParameters { }
    public void FireCardEffectInternal() { }
}
