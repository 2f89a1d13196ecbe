// Stand-in for the game's IRandomizeWaveOrderRelicEffect: a relic effect that reorders the enemy waves.
using System.Collections.Generic;

public interface IRandomizeWaveOrderRelicEffect
{
    IReadOnlyList<int> RandomWaveOrder { get; }
}
