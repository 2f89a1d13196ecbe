// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSONClass: a JSON object with its keys in insertion order. Enumerating it yields boxed KeyValuePair<string, JSONNode>.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace I2.Loc.SimpleJSON
{
    public class JSONClass : JSONNode, IEnumerable
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, JSONNode> values = new Dictionary<string, JSONNode>();

        public override JSONNode this[string aKey]
        {
            get => aKey != null && values.TryGetValue(aKey, out JSONNode node) ? node : new JSONNull(this, aKey);
            set
            {
                // A null key is stored under the empty key here; SimpleJSON's JSONClass passes it
                // on to its Dictionary, which throws.
                aKey ??= "";
                if (!values.ContainsKey(aKey))
                {
                    keys.Add(aKey);
                }
                values[aKey] = value is null || value is JSONNull ? new JSONNull(this, aKey) : value;
            }
        }

        public override int Count => keys.Count;

        public override IEnumerable<JSONNode> Childs
        {
            get
            {
                foreach (string key in keys)
                {
                    yield return values[key];
                }
            }
        }

        public void Add(string aKey, JSONNode aItem) => this[aKey] = aItem;

        public override JSONNode Remove(string aKey)
        {
            if (aKey == null || !values.TryGetValue(aKey, out JSONNode removed))
            {
                return null;
            }
            keys.Remove(aKey);
            values.Remove(aKey);
            return removed;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string key in keys)
            {
                yield return new KeyValuePair<string, JSONNode>(key, values[key]);
            }
        }

        public override string ToString() =>
            "{" + string.Join(",", keys.Select(key => Newtonsoft.Json.JsonConvert.ToString(key) + ":" + values[key])) + "}";
    }
}
