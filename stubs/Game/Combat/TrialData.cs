// Stand-in for the game's TrialData: a trial and the sin relic it brings.
public class TrialData
{
    public RelicData sin;

    public RelicData Sin => sin;
}
