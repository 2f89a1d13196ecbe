// Stand-in for the game's ISystemManagers: the system-level managers handed to effects; the plugin uses none of them.
public interface ISystemManagers
{
}
