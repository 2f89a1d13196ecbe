// Stand-in for the game's MerchantScreen: the merchant screen holding its content.
using UnityEngine;

public class MerchantScreen : MonoBehaviour, IScreen
{
    public MerchantScreenContent content;

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
