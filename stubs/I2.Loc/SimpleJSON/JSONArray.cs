// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSONArray: an ordered list of nodes.
using System.Collections.Generic;

namespace I2.Loc.SimpleJSON
{
    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> list = new List<JSONNode>();

        public override JSONNode this[int aIndex]
        {
            get => aIndex >= 0 && aIndex < list.Count ? list[aIndex] : new JSONNull(this, null);
            set
            {
                if (aIndex >= 0 && aIndex < list.Count)
                {
                    list[aIndex] = Stored(value);
                }
                else
                {
                    Add(value);
                }
            }
        }

        public override JSONNode this[string aKey]
        {
            get => new JSONNull(this, null);
            set => Add(value);
        }

        public override int Count => list.Count;

        public override IEnumerable<JSONNode> Childs
        {
            get
            {
                foreach (JSONNode node in list)
                {
                    yield return node;
                }
            }
        }

        public void Add(JSONNode aItem) => list.Add(Stored(aItem));

        public override JSONNode Remove(int aIndex)
        {
            if (aIndex < 0 || aIndex >= list.Count)
            {
                return null;
            }
            JSONNode removed = list[aIndex];
            list.RemoveAt(aIndex);
            return removed;
        }

        internal void Replace(JSONNode old, JSONNode replacement)
        {
            int index = list.FindIndex(node => ReferenceEquals(node, old));
            if (index >= 0)
            {
                list[index] = Stored(replacement);
            }
            else
            {
                Add(replacement);
            }
        }

        public override string ToString() => "[" + string.Join(",", list) + "]";

        private JSONNode Stored(JSONNode node) => node is null || node is JSONNull ? new JSONNull(this, null) : node;
    }
}
