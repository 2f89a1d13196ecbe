// Stand-in for the game's InputManager: only what the plugin calls, reads by name or patches.
public class InputManager
{
    public enum Controls { }
}
