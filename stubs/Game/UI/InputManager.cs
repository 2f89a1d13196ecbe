// Stand-in for the game's InputManager: the current input device mode and the selected UI component.
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public enum Controls
    {
        None,
        Submit,
        Cancel,
        Clicked
    }

    public enum InputDeviceMode
    {
        MouseAndKeyboard,
        Controller
    }

    public static InputManager Inst { get; set; }

    public InputDeviceMode currentInputDeviceMode;
    public IGameUIComponent selectedGameUIComponent;

    public bool IsInputDeviceModeLocked { get; set; }

    public bool currentInputModeUsesNavigation => currentInputDeviceMode == InputDeviceMode.Controller;

    private void Awake()
    {
        Inst = this;
    }

    public void ForceInputDeviceMode(InputDeviceMode mode)
    {
        currentInputDeviceMode = mode;
    }

    public void SelectGameUIComponent(IGameUIComponent component)
    {
        if (selectedGameUIComponent is GameUISelectableButton previous && !ReferenceEquals(previous, component))
        {
            previous.SetSelectionState(previous.currentlyHighlighted, false, false);
        }
        selectedGameUIComponent = component;
        if (component is GameUISelectableButton button)
        {
            button.SetSelectionState(button.currentlyHighlighted, true, button.selectionStatePressed);
        }
    }
}
