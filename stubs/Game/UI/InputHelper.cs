// Stand-in for the game's InputHelper: small questions about controls.
public static class InputHelper
{
    public static bool IsCloseInput(InputManager.Controls control)
    {
        return control == InputManager.Controls.Cancel;
    }
}
