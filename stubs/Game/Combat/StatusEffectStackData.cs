// Stand-in for the game's StatusEffectStackData: a status id with a stack count.
public class StatusEffectStackData
{
    public string statusId;
    public int count;
    public bool fromPermanentUpgrade;

    public StatusEffectStackData Copy() => new StatusEffectStackData
    {
        statusId = statusId,
        count = count,
        fromPermanentUpgrade = fromPermanentUpgrade
    };
}
