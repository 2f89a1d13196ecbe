// Stand-in for the game's Dialog: shows a Data's content text and runs its button, close and input callbacks.
using System;
using TMPro;
using UnityEngine;

public class Dialog : MonoBehaviour
{
    public enum Anchor
    {
        CURRENT
    }

    public class Data
    {
        public string content;
        public string button1Text;
        public string button2Text;
        public bool defaultIsButton1 = true;
        public bool hideButtonHints;
        public Action callback1;
        public Action callback2;
        public Action<Dialog> callbackClose;
        public Action callbackBaseScreenChanged;
        public Action<Dialog> dialogInstantiated;
        public Func<CoreInputControlMapping, IGameUIComponent, InputManager.Controls, bool> applyScreenInput;
    }

    public RectTransform contentRoot;
    public TextMeshProUGUI contentLabel;
    public GameUISelectableButton button1;
    public GameUISelectableButton button2;
    public Data data;
    public Anchor anchor;

    public bool IsOpen { get; private set; }

    private void Awake()
    {
        if (contentRoot == null)
        {
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(transform, false);
            contentRoot = content.GetComponent<RectTransform>();
        }
        if (contentLabel == null)
        {
            GameObject label = new GameObject("Content label", typeof(RectTransform), typeof(TextMeshProUGUI));
            label.transform.SetParent(contentRoot, false);
            contentLabel = label.GetComponent<TextMeshProUGUI>();
        }
        if (button1 == null)
        {
            button1 = CreateButton("Button1");
        }
        if (button2 == null)
        {
            button2 = CreateButton("Button2");
        }
    }

    private GameUISelectableButton CreateButton(string name)
    {
        GameObject button = new GameObject(name, typeof(RectTransform), typeof(GameUISelectableButton));
        button.transform.SetParent(transform, false);
        return button.GetComponent<GameUISelectableButton>();
    }

    public void Show(Data data)
    {
        this.data = data;
        IsOpen = true;
        gameObject.SetActive(true);
        if (contentLabel != null)
        {
            contentLabel.text = data.content;
        }
        if (button1 != null)
        {
            button1.onClick.RemoveListener(PressButton1);
            button1.onClick.AddListener(PressButton1);
        }
        if (button2 != null)
        {
            button2.onClick.RemoveListener(PressButton2);
            button2.onClick.AddListener(PressButton2);
            button2.gameObject.SetActive(data.button2Text != null || data.callback2 != null);
        }
        data.dialogInstantiated?.Invoke(this);
    }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        if (data != null && !data.defaultIsButton1 && button2 != null)
        {
            return button2;
        }
        return button1;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!IsOpen)
        {
            return false;
        }
        if (data?.applyScreenInput != null && data.applyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        if (button1 != null && button1.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        if (button2 != null && button2.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            Close();
            return true;
        }
        return false;
    }

    public void PressButton1()
    {
        Action callback = data?.callback1;
        callback?.Invoke();
        Close();
    }

    public void PressButton2()
    {
        Action callback = data?.callback2;
        callback?.Invoke();
        Close();
    }

    public void NotifyBaseScreenChanged()
    {
        data?.callbackBaseScreenChanged?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        IsOpen = false;
        gameObject.SetActive(false);
        data?.callbackClose?.Invoke(this);
    }
}
