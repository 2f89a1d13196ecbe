// Stand-in for the game's RelicEffectParams: only what the plugin calls, reads by name or patches.
public class RelicEffectParams
{
    [System.Flags]
    public enum ParameterRestrictions { None = 0, CannotBeSpell = 1 }
}
