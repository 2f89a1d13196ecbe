// Stand-in for I2 Localization's SimpleJSON: a JSON null, or the node read from a missing key. It equals null and reads as ""; assigning through it (Value, AsInt, AsBool, an indexer) puts a real node under its key in the parent.
namespace I2.Loc.SimpleJSON
{
    internal sealed class JSONNull : JSONNode
    {
        private readonly JSONNode parent;
        private readonly string key;

        internal JSONNull(JSONNode parent, string key)
        {
            this.parent = parent;
            this.key = key;
        }

        public override string Value
        {
            get => "";
            set => Attach(new JSONData(value));
        }

        public override JSONNode this[string aKey]
        {
            get => new JSONNull(this, aKey);
            set
            {
                JSONClass created = new JSONClass();
                Attach(created);
                created[aKey] = value;
            }
        }

        public override JSONNode this[int aIndex]
        {
            get => new JSONNull(this, null);
            set
            {
                JSONArray created = new JSONArray();
                Attach(created);
                created.Add(value);
            }
        }

        public override string ToString() => "null";

        private void Attach(JSONNode replacement)
        {
            switch (parent)
            {
                case JSONClass owner when key != null:
                    owner[key] = replacement;
                    break;
                case JSONArray owner:
                    owner.Replace(this, replacement);
                    break;
                case JSONNull owner when key != null:
                    owner[key] = replacement;
                    break;
                case JSONNull owner:
                    owner[-1] = replacement;
                    break;
            }
        }
    }
}
