// Stand-in for the game's Dialog: only what the plugin calls, reads by name or patches.
public class Dialog
{
    public class Data { }
    public enum Anchor { }
    public void GetDefaultGameUISelectable() { }
}
