// Stand-in for DOTween's DG.Tweening.Ease: easing curves (the plugin only passes Unset).
namespace DG.Tweening
{
    public enum Ease
    {
        Unset = 0,
        Linear = 1,
    }
}
