// Stand-in for I2 Localization's I2.Loc.eTermType: the kind of value a term holds.
namespace I2.Loc
{
    public enum eTermType
    {
        Text
    }
}
