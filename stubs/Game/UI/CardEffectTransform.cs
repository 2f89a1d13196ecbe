// Stand-in for the game's CardEffectTransform: the position, rotation and scale of one card art effect layer.
using UnityEngine;

public class CardEffectTransform : MonoBehaviour
{
    public Vector3 position;
    public Vector3 rotation;
    public Vector3 scale;
}
