// Stand-in for the game's AnimateCardEffects: animates card art effect layers on a clone of the image's material.
using UnityEngine;
using UnityEngine.UI;

public class AnimateCardEffects : MonoBehaviour
{
    public CardEffectTransform[] _layerTransforms = new CardEffectTransform[CardEffectsMaterial.NUM_LAYERS];
    public Material _materialClone;

    private void Start()
    {
        Image image = GetComponent<Image>();
        if (image != null && image.material != null && _materialClone == null)
        {
            _materialClone = new Material(image.material);
            image.material = _materialClone;
        }
    }
}
