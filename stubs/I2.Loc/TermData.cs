// Stand-in for I2 Localization's I2.Loc.TermData: one term with a text per language of its source.
namespace I2.Loc
{
    public class TermData
    {
        public string Term;
        public eTermType TermType = eTermType.Text;
        public string[] Languages = new string[0];

        public void SetNumLanguages(int num)
        {
            if (Languages.Length != num)
            {
                System.Array.Resize(ref Languages, num);
            }
        }

        public string GetTranslation(int idx) => idx >= 0 && idx < Languages.Length ? Languages[idx] : null;
    }
}
