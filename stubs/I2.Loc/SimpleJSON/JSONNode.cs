// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSONNode: the base of the JSON tree. Reading a missing key gives a node that equals null.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace I2.Loc.SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[string aKey]
        {
            get => new JSONNull(this, aKey);
            set { }
        }

        public virtual JSONNode this[int aIndex]
        {
            get => new JSONNull(this, null);
            set { }
        }

        public virtual string Value
        {
            get => "";
            set { }
        }

        public virtual int Count => 0;

        public virtual IEnumerable<JSONNode> Childs
        {
            get { yield break; }
        }

        public virtual JSONNode Remove(string aKey) => null;

        public virtual JSONNode Remove(int aIndex) => null;

        public int AsInt
        {
            get
            {
                if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
                {
                    return integer;
                }
                // A number with a fraction or an exponent is cut to an int here, so "2.9" gives 2.
                // SimpleJSON's AsInt accepts only integer text and gives 0 for it.
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
                    && real >= int.MinValue && real <= int.MaxValue)
                {
                    return (int)real;
                }
                return 0;
            }
            set => Value = value.ToString(CultureInfo.InvariantCulture);
        }

        public float AsFloat
        {
            get => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) ? real : 0f;
            set => Value = value.ToString("R", CultureInfo.InvariantCulture);
        }

        public bool AsBool
        {
            // Non-empty text that is neither "true" nor "false" gives false here. SimpleJSON's
            // AsBool gives true for such text.
            get => bool.TryParse(Value, out bool flag) && flag;
            set => Value = value ? "true" : "false";
        }

        public JSONArray AsArray => this as JSONArray;

        public JSONClass AsObject => this as JSONClass;

        public static implicit operator JSONNode(string s) => new JSONData(s);

        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            return (a is null || a is JSONNull) && (b is null || b is JSONNull);
        }

        public static bool operator !=(JSONNode a, object b) => !(a == b);

        public override bool Equals(object obj) => this == obj;

        public override int GetHashCode() => this is JSONNull ? 0 : base.GetHashCode();
    }
}
