// Stand-in for the game's TransformResizer: switches a RectTransform between its default and alternative size.
using DG.Tweening;
using UnityEngine;

public class TransformResizer : MonoBehaviour
{
    public Vector2 defaultDimensions;
    public Vector2 alternativeDimensions;
    public bool usingAlternative;

    public void ApplyAlternativeDimensions(bool useAlternative, float duration, Ease ease, float delay)
    {
        usingAlternative = useAlternative;
        if (transform is RectTransform rect)
        {
            rect.sizeDelta = useAlternative ? alternativeDimensions : defaultDimensions;
        }
    }
}
