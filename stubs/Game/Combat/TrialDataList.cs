// Stand-in for the game's TrialDataList: the trials a scenario may offer.
public class TrialDataList
{
    public TrialData[] TrialsData = new TrialData[0];
}
