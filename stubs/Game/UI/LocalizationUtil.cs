// Stand-in for the game's LocalizationUtil: the current language code, number formatting, the main language source, and key translation.
using System.Globalization;
using System.Reflection;
using I2.Loc;

public static class LocalizationUtil
{
    public static string DefaultLanguageCode { get; set; } = "en";

    public static string CurrentLanguageCode
    {
        get
        {
            string code = ReadManagerLanguageCode();
            return string.IsNullOrEmpty(code) ? DefaultLanguageCode : code;
        }
    }

    private static string ReadManagerLanguageCode()
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
        PropertyInfo property = typeof(LocalizationManager).GetProperty("CurrentLanguageCode", flags);
        if (property != null)
        {
            return property.GetValue(null) as string;
        }
        FieldInfo field = typeof(LocalizationManager).GetField("CurrentLanguageCode", flags);
        return field?.GetValue(null) as string;
    }

    public static string FormatNumber(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    public static LanguageSourceData GetMainLanguageSource()
    {
        return LocalizationManager.Sources.Count > 0 ? LocalizationManager.Sources[0] : null;
    }

    public static bool HasTranslation(this string key)
    {
        return !string.IsNullOrEmpty(Translate(key));
    }

    public static string Localize(this string key, CardEffectLocalizationContext context = null)
    {
        string text = Translate(key);
        return string.IsNullOrEmpty(text) ? key : text;
    }

    private static string Translate(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        string code = CurrentLanguageCode;
        foreach (LanguageSourceData source in LocalizationManager.Sources)
        {
            TermData term = source?.GetTermData(key);
            if (term == null)
            {
                continue;
            }
            for (int i = 0; i < source.mLanguages.Count; i++)
            {
                if (source.mLanguages[i] != null && source.mLanguages[i].Code == code)
                {
                    string text = term.GetTranslation(i);
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }
        }
        return null;
    }
}
