// Stand-in for the game's IGameUIComponent: a UI element that input can be routed to.
public interface IGameUIComponent
{
}
