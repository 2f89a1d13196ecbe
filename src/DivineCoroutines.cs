/*
 * Provides an iterator that yields nothing and ends at once.
 */
using System.Collections;
using System.Collections.Generic;

namespace DivineWar
{
    internal static class DivineCoroutines
    {
        internal static IEnumerator<object> Empty()
        {
            yield break;
        }
    }
}
