// Stand-in for the game's ShinyShoe.GenericPools: pooled lists; GetList hands out an empty list and the returned handle puts it back (cleared) when disposed.
using System;
using System.Collections.Generic;

namespace ShinyShoe
{
    public static class GenericPools
    {
        public static IDisposable GetList<T>(out List<T> list)
        {
            list = ListPool<T>.Free.Count > 0 ? ListPool<T>.Free.Pop() : new List<T>();
            return new ListHandle<T>(list);
        }

        private static class ListPool<T>
        {
            internal static readonly Stack<List<T>> Free = new Stack<List<T>>();
        }

        private sealed class ListHandle<T> : IDisposable
        {
            private List<T> list;

            internal ListHandle(List<T> list) => this.list = list;

            public void Dispose()
            {
                if (list == null)
                {
                    return;
                }
                list.Clear();
                ListPool<T>.Free.Push(list);
                list = null;
            }
        }
    }
}
