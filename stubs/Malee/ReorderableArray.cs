// Stand-in for Malee ReorderableList's Malee.ReorderableArray: only what the plugin calls, reads by name or patches.
namespace Malee
{
    public class ReorderableArray<T> { }
}
