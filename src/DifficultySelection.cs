/*
 * Pairs the selected rules for classic and region modes; For returns the requested mode's rules,
 * where null means none are selected. Local has neither.
 */
namespace DivineWar
{
    internal sealed class DifficultySelection
    {
        internal static readonly DifficultySelection Local = new DifficultySelection(null, null);
        private readonly DifficultyRules classic, region;

        internal DifficultySelection(DifficultyRules classic, DifficultyRules region)
        {
            this.classic = classic;
            this.region = region;
        }
        internal DifficultyRules For(bool isClassic) { return isClassic ? classic : region; }
    }
}
