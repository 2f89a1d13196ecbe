// Stand-in for the game's WinStreak: a count of consecutive victories.
using System;

[Serializable]
public class WinStreak
{
    public int count;

    public int GetWinStreak() => count;

    public void Increase() => count++;

    public void Reset() => count = 0;
}
