// Stand-in for the game's BuildVersion: only what the plugin calls, reads by name or patches.
public class BuildVersion { }
