// Stand-in for I2 Localization's I2.Loc.LanguageData: one language of a language source.
namespace I2.Loc
{
    public class LanguageData
    {
        public string Code;
    }
}
