// Stand-in for the game's BuildVersion: the build number and commit of the running game.
using System;

[Serializable]
public class BuildVersion
{
    public string number;
    public string commitHash;
}
