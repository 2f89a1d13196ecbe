// Stand-in for the game's CompendiumSectionBlessings: only what the plugin calls, reads by name or patches.
public class CompendiumSectionBlessings { }
