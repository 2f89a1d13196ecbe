// Stand-in for the game's IScreen: a screen the screen manager activates and deactivates.
public interface IScreen
{
    void SetScreenActive(bool active);
}
