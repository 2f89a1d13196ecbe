// Stand-in for the game's RandomManager: one seeded random stream per RngId, started from (and counted in) a save's random state.
using System;
using System.Collections.Generic;

public static class RandomManager
{
    private static readonly Dictionary<RngId, Random> streams = new Dictionary<RngId, Random>();
    private static SaveData.RandomState state = new SaveData.RandomState();

    public static void Init(SaveData.RandomState randomState, SaveManager saveManager)
    {
        state = randomState ?? new SaveData.RandomState();
        streams.Clear();
    }

    public static int Range(int min, int max, RngId rngId)
    {
        if (max <= min)
        {
            return min;
        }
        Random random = Stream(rngId);
        int index = (int)rngId;
        while (state.draws.Count <= index)
        {
            state.draws.Add(0);
        }
        state.draws[index]++;
        return random.Next(min, max);
    }

    private static Random Stream(RngId rngId)
    {
        if (streams.TryGetValue(rngId, out Random random))
        {
            return random;
        }
        random = new Random(unchecked(state.seed * 31 + (int)rngId));
        int skip = (int)rngId < state.draws.Count ? state.draws[(int)rngId] : 0;
        for (int i = 0; i < skip; i++)
        {
            random.Next();
        }
        streams[rngId] = random;
        return random;
    }
}
