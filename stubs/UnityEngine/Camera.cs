// Stand-in for UnityEngine's UnityEngine.Camera: named by the plugin as a type only.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }
}
