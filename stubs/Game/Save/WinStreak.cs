// Stand-in for the game's WinStreak: a current and best count of consecutive victories.
using System;

[Serializable]
public class WinStreak
{
    public int count;
    public int best;

    public int GetWinStreak() => count;

    public int GetBestWinStreak() => best;

    public void Increase()
    {
        count++;
        if (count > best)
        {
            best = count;
        }
    }

    public void Reset() => count = 0;
}
