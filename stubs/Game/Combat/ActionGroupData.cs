// Stand-in for the game's ActionGroupData: one group of boss actions and how often it repeats.
public class ActionGroupData
{
    public int _numRepeats = 1;

    public int GetNumRepeats() => _numRepeats;
}
