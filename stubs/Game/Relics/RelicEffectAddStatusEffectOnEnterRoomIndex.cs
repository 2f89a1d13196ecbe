// Stand-in for the game's RelicEffectAddStatusEffectOnEnterRoomIndex: a relic effect adding statuses to units entering a room; created by class name.
public class RelicEffectAddStatusEffectOnEnterRoomIndex : RelicEffectBase
{
}
