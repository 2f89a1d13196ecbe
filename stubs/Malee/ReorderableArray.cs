// Stand-in for Malee ReorderableList's Malee.ReorderableArray: a serialisable list wrapper that game data subclasses per element type.
using System.Collections;
using System.Collections.Generic;

namespace Malee
{
    public class ReorderableArray<T> : IEnumerable<T>
    {
        public List<T> array = new List<T>();

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }

        public int Length => array.Count;

        public int Count => array.Count;

        public void Add(T item) => array.Add(item);

        public IEnumerator<T> GetEnumerator() => array.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
