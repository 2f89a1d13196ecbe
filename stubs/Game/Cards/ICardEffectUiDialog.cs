// Stand-in for the game's ICardEffectUiDialog: only what the plugin calls, reads by name or patches.
public interface ICardEffectUiDialog { }
