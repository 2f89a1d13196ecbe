// Stand-in for the game's CoroutineController: only what the plugin calls, reads by name or patches.
public class CoroutineController { }
