// Stand-in for the game's ShinyShoe.CameraControls: the game camera's controller; pausing it only records the state.
namespace ShinyShoe
{
    public class CameraControls : UnityEngine.MonoBehaviour
    {
        public bool isGameCameraPaused;

        public void PauseGameCamera(bool pause)
        {
            isGameCameraPaused = pause;
        }
    }
}
