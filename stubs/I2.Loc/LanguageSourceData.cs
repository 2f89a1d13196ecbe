// Stand-in for I2 Localization's I2.Loc.LanguageSourceData: a source's languages and terms.
using System;
using System.Collections.Generic;

namespace I2.Loc
{
    public class LanguageSourceData
    {
        public List<LanguageData> mLanguages = new List<LanguageData>();
        public List<TermData> mTerms = new List<TermData>();

        public TermData GetTermData(string term, bool allowCategoryMistmatch = false)
        {
            if (string.IsNullOrEmpty(term))
            {
                return null;
            }
            foreach (TermData data in mTerms)
            {
                if (data.Term == term)
                {
                    return data;
                }
            }
            if (allowCategoryMistmatch)
            {
                string name = WithoutCategory(term);
                foreach (TermData data in mTerms)
                {
                    if (WithoutCategory(data.Term) == name)
                    {
                        return data;
                    }
                }
            }
            return null;
        }

        public TermData AddTerm(string term, eTermType termType = eTermType.Text, bool SaveSourceData = true)
        {
            TermData data = GetTermData(term);
            if (data == null)
            {
                data = new TermData { Term = term, TermType = termType, Languages = new string[mLanguages.Count] };
                mTerms.Add(data);
            }
            return data;
        }

        /// <summary>
        /// ignoreDisabled is never read, and this stub's languages cannot be disabled. In I2
        /// Localization, a true value skips disabled languages.
        /// </summary>
        public int GetLanguageIndexFromCode(string Code, bool exactMatch = true, bool ignoreDisabled = false)
        {
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if (string.Equals(mLanguages[i].Code, Code, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            if (!exactMatch && Code != null)
            {
                string language = BaseLanguage(Code);
                for (int i = 0; i < mLanguages.Count; i++)
                {
                    if (mLanguages[i].Code != null
                        && string.Equals(BaseLanguage(mLanguages[i].Code), language, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        private static string BaseLanguage(string code)
        {
            int dash = code.IndexOf('-');
            return dash < 0 ? code : code.Substring(0, dash);
        }

        private static string WithoutCategory(string term) => term?.Substring(term.LastIndexOf('/') + 1);
    }
}
