// Stand-in for the game's IRelicEffect: marks a class as a relic effect.
public interface IRelicEffect
{
}
