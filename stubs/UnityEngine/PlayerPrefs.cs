// Stand-in for UnityEngine's UnityEngine.PlayerPrefs: an in-memory key/value store.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object value) && value is int i ? i : defaultValue;

        public static void SetInt(string key, int value) => values[key] = value;

        public static float GetFloat(string key, float defaultValue) =>
            values.TryGetValue(key, out object value) && value is float f ? f : defaultValue;

        public static void SetFloat(string key, float value) => values[key] = value;

        public static void DeleteAll() => values.Clear();

        /// <summary>
        /// Does nothing here; Unity writes the values to disk, while these stay in memory only.
        /// </summary>
        public static void Save()
        {
        }
    }
}
