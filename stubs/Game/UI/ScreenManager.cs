// Stand-in for the game's ScreenManager: a registry of screens by name that a host fills, with activation, completion callbacks and dialogs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScreenManager : MonoBehaviour
{
    public delegate void ScreenActiveCallback(MonoBehaviour screen);

    public Dictionary<ScreenName, MonoBehaviour> screens = new Dictionary<ScreenName, MonoBehaviour>();
    public HashSet<ScreenName> activeScreens = new HashSet<ScreenName>();
    public Dictionary<ScreenName, List<ScreenActiveCallback>> completedCallbacks = new Dictionary<ScreenName, List<ScreenActiveCallback>>();
    public Dialog dialog;

    public void RegisterScreen(ScreenName name, MonoBehaviour screen)
    {
        screens[name] = screen;
    }

    public MonoBehaviour GetScreen(ScreenName name)
    {
        return screens.TryGetValue(name, out MonoBehaviour screen) ? screen : null;
    }

    public bool GetScreenActive(ScreenName name)
    {
        return activeScreens.Contains(name);
    }

    public bool IsGameplayScreenActive()
    {
        return activeScreens.Contains(ScreenName.Battle) || activeScreens.Contains(ScreenName.Map) || activeScreens.Contains(ScreenName.DivineMap);
    }

    public void SetScreenActive(ScreenName name, bool active)
    {
        bool wasActive = activeScreens.Contains(name);
        MonoBehaviour screen = GetScreen(name);
        if (active)
        {
            activeScreens.Add(name);
        }
        else
        {
            activeScreens.Remove(name);
        }
        if (screen is IScreen managed)
        {
            managed.SetScreenActive(active);
        }
        else if (screen != null)
        {
            screen.gameObject.SetActive(active);
        }
        if (wasActive != active && dialog != null && dialog.IsOpen)
        {
            dialog.NotifyBaseScreenChanged();
        }
        if (!active && wasActive)
        {
            CompleteScreen(name);
        }
    }

    // A screen's own close: through its screen manager, or on its own when it has none.
    internal static void Hide(ScreenManager screenManager, IScreen screen)
    {
        if (screenManager != null)
        {
            screenManager.HideScreen((MonoBehaviour)screen);
        }
        else
        {
            screen.SetScreenActive(false);
        }
    }

    public void HideScreen(MonoBehaviour screen)
    {
        foreach (KeyValuePair<ScreenName, MonoBehaviour> entry in screens)
        {
            if (ReferenceEquals(entry.Value, screen))
            {
                SetScreenActive(entry.Key, false);
                return;
            }
        }
        if (screen is IScreen managed)
        {
            managed.SetScreenActive(false);
        }
        else if (screen != null)
        {
            screen.gameObject.SetActive(false);
        }
    }

    public void ShowScreen(ScreenName name, ScreenActiveCallback screenActiveCallback)
    {
        SetScreenActive(name, true);
        screenActiveCallback?.Invoke(GetScreen(name));
    }

    public void OnScreenCompleted(ScreenName name, ScreenActiveCallback callback)
    {
        if (callback == null)
        {
            return;
        }
        if (!completedCallbacks.TryGetValue(name, out List<ScreenActiveCallback> list))
        {
            list = new List<ScreenActiveCallback>();
            completedCallbacks[name] = list;
        }
        list.Add(callback);
    }

    public void CompleteScreen(ScreenName name)
    {
        if (!completedCallbacks.TryGetValue(name, out List<ScreenActiveCallback> list) || list.Count == 0)
        {
            return;
        }
        List<ScreenActiveCallback> pending = new List<ScreenActiveCallback>(list);
        list.Clear();
        MonoBehaviour screen = GetScreen(name);
        foreach (ScreenActiveCallback callback in pending)
        {
            callback(screen);
        }
    }

    public void ReturnToMainMenu()
    {
        ReturnTo(ScreenName.MainMenu);
    }

    public void ReturnToRiftStation()
    {
        ReturnTo(ScreenName.RiftStation);
    }

    private void ReturnTo(ScreenName target)
    {
        foreach (ScreenName name in new List<ScreenName>(activeScreens))
        {
            if (name != target)
            {
                SetScreenActive(name, false);
            }
        }
        SetScreenActive(target, true);
    }

    public Dialog ShowDialog(Dialog.Data data, Dialog.Anchor? anchor = null)
    {
        if (dialog == null)
        {
            dialog = new GameObject("Dialog").AddComponent<Dialog>();
        }
        dialog.anchor = anchor ?? Dialog.Anchor.CURRENT;
        dialog.Show(data);
        if (InputManager.Inst != null)
        {
            InputManager.Inst.SelectGameUIComponent(dialog.GetDefaultGameUISelectable());
        }
        return dialog;
    }

    public Dialog ShowNotificationDialog(string content, Action callback = null, Dialog.Anchor anchor = Dialog.Anchor.CURRENT)
    {
        return ShowDialog(new Dialog.Data
        {
            content = content,
            callbackClose = _ => callback?.Invoke()
        }, anchor);
    }

    public Dialog ShowConfirmationDialog(string content, Action confirmCallback, Action cancelCallback = null)
    {
        return ShowDialog(new Dialog.Data
        {
            content = content,
            callback1 = confirmCallback,
            callback2 = cancelCallback
        });
    }
}
