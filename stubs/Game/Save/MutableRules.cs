// Stand-in for the game's MutableRules: the run's rule set that tests may swap; it holds no rules the plugin reads.
using System;

[Serializable]
public class MutableRules
{
}
