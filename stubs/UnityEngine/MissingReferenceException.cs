// Stand-in for UnityEngine's UnityEngine.MissingReferenceException: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class MissingReferenceException : System.Exception { }
}
