// Stand-in for the game's MerchantScreenContent: the merchant screen's content with its back button.
using UnityEngine;

public class MerchantScreenContent : MonoBehaviour
{
    public GameUISelectableButton backButton;

    public GameUISelectableButton BackButton => backButton;
}
