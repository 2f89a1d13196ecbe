// Stand-in for the game's TextMeshProHelper: sets label text, tolerating a missing label.
using TMPro;

public static class TextMeshProHelper
{
    public static void SetTextSafe(TMP_Text label, string text, bool forceMeshUpdate = false)
    {
        if (label == null)
        {
            return;
        }
        label.text = text ?? string.Empty;
    }
}
