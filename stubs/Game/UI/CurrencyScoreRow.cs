// Stand-in for the game's CurrencyScoreRow: a currency score row of the run summary.
using TMPro;
using UnityEngine;

public class CurrencyScoreRow : MonoBehaviour
{
    public TextMeshProUGUI label;
}
