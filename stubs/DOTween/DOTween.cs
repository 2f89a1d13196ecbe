// Stand-in for DOTween's DG.Tweening.DOTween: named by the plugin (namespace import), no member used.
namespace DG.Tweening
{
    public static class DOTween
    {
    }
}
