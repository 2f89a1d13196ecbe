// Stand-in for the game's SoundManager: only what the plugin calls, reads by name or patches.
public class SoundManager
{
    public class BattleMusicTrack { }
}
