// Stand-in for the game's LoadAdditionalCards: only what the plugin calls, reads by name or patches.
public class LoadAdditionalCards : ShinyShoe.Loading.LoadingTask { }
