// Stand-in for the game's GameUISelectableWithNavigation: a selectable UI element without a click.
using UnityEngine.UI;

public class GameUISelectableWithNavigation : Selectable, IGameUIComponent
{
}
