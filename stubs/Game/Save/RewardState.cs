// Stand-in for the game's RewardState: holds the Location type that places a reward on the map.
using System;

public class RewardState
{
    [Serializable]
    public class Location
    {
        public int Distance;
        public int Branch;
        public int Index;

        public Location()
        {
        }

        public Location(int distance, int branch, int index = 0)
        {
            Distance = distance;
            Branch = branch;
            Index = index;
        }

        public override string ToString() => Distance + "." + Branch + "." + Index;
    }
}
