// Stand-in for the game's GameOverAnimatedUI: an animated block of the game-over screen.
using UnityEngine;

public class GameOverAnimatedUI : MonoBehaviour
{
}
