// Stand-in for I2 Localization's I2.Loc.Localize: the component that drives a label's text from a term; the plugin only enables and disables it.
namespace I2.Loc
{
    public class Localize : UnityEngine.MonoBehaviour
    {
    }
}
