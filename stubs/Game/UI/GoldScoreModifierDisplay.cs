// Stand-in for the game's GoldScoreModifierDisplay: the gold score line of the game-over screen.
using TMPro;
using UnityEngine;

public class GoldScoreModifierDisplay : MonoBehaviour
{
    public TextMeshProUGUI goldLabel;
}
