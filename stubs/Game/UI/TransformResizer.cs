// Stand-in for the game's TransformResizer: only what the plugin calls, reads by name or patches.
public class TransformResizer { }
