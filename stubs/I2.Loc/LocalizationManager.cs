// Stand-in for I2 Localization's I2.Loc.LocalizationManager: the registered language sources.
using System.Collections.Generic;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData>();
    }
}
