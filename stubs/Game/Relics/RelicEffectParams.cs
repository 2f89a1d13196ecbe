// Stand-in for the game's RelicEffectParams: what a relic effect test is given.
public class RelicEffectParams
{
    [System.Flags]
    public enum ParameterRestrictions { None = 0, CannotBeSpell = 1 }
}
