// Stand-in for the game's CoreInputControlMapping: the input mapping an input event came from.
public class CoreInputControlMapping
{
}
