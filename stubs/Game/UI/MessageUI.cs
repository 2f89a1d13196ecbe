// Stand-in for the game's MessageUI: the battle message banner.
using System.Collections.Generic;
using UnityEngine;

public class MessageUI : MonoBehaviour
{
    public List<string> shownMessages = new List<string>();

    public void ShowMessage(string message)
    {
        shownMessages.Add(message);
    }
}
