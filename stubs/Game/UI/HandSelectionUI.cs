// Stand-in for the game's HandSelectionUI: only what the plugin calls, reads by name or patches.
public class HandSelectionUI
{
    public class Params { }
}
