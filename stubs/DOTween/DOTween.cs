// Stand-in for DOTween's DG.Tweening.DOTween: only what the plugin calls, reads by name or patches.
namespace DG.Tweening
{
    public static class DOTween { }
}
