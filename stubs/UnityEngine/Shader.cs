// Stand-in for UnityEngine's UnityEngine.Shader: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Shader : Object { }
}
