// Stand-in for the game's PopupNotificationUI: the source kinds of a character's popup notification.
using UnityEngine;

public class PopupNotificationUI : MonoBehaviour
{
    public enum Source
    {
        StatusEffect
    }
}
