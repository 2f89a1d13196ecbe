// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSONData: a scalar, kept as its text; ToString writes it as a JSON string.
using System.Globalization;

namespace I2.Loc.SimpleJSON
{
    public class JSONData : JSONNode
    {
        private string data;

        public JSONData(string aData) => data = aData ?? "";

        public JSONData(int aData) => data = aData.ToString(CultureInfo.InvariantCulture);

        public JSONData(float aData) => data = aData.ToString("R", CultureInfo.InvariantCulture);

        public JSONData(double aData) => data = aData.ToString("R", CultureInfo.InvariantCulture);

        public JSONData(bool aData) => data = aData ? "true" : "false";

        public override string Value
        {
            get => data;
            set => data = value ?? "";
        }

        public override string ToString() => Newtonsoft.Json.JsonConvert.ToString(data);
    }
}
