// Stand-in for the game's TimeScaleManager: the time scales requested per requester; clearing one removes its request.
using System.Collections.Generic;

public class TimeScaleManager
{
    public Dictionary<TimeScaleType, float> timeScales = new Dictionary<TimeScaleType, float>();

    public void ClearTimeScale(TimeScaleType type)
    {
        timeScales.Remove(type);
    }
}
