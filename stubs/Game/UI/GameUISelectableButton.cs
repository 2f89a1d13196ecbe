// Stand-in for the game's GameUISelectableButton: a button that input can trigger, raising its click, with a selection state signal.
using UnityEngine.Events;
using UnityEngine.UI;

public class GameUISelectableButton : Button, IGameUIComponent
{
    public UnityEvent StateChangedSignal = new UnityEvent();
    public bool currentlyHighlighted;
    public bool currentlySelected;
    public bool selectionStatePressed;

    public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, bool ignoreInteractable = false, bool playSound = true)
    {
        if (!ReferenceEquals(triggeredUI, this))
        {
            return false;
        }
        if (triggeredMappingID != InputManager.Controls.Submit && triggeredMappingID != InputManager.Controls.Clicked)
        {
            return false;
        }
        if (!ignoreInteractable && !interactable)
        {
            return false;
        }
        if (!gameObject.activeInHierarchy)
        {
            return false;
        }
        onClick.Invoke();
        return true;
    }

    public void SetNavigation(Navigation value)
    {
        navigation = value;
    }

    public bool IsCurrentlyHighlighted() => currentlyHighlighted;

    public bool IsCurrentlySelected() => currentlySelected;

    public bool IsSelectionStatePressed() => selectionStatePressed;

    public void SetSelectionState(bool highlighted, bool selected, bool pressed)
    {
        currentlyHighlighted = highlighted;
        currentlySelected = selected;
        selectionStatePressed = pressed;
        StateChangedSignal.Invoke();
    }
}
