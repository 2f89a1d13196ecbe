// Stand-in for UnityEngine's UnityEngine.YieldInstruction: base of the built-in waits a coroutine can yield.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
