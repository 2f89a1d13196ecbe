// Stand-in for the game's CardTraitState: only what the plugin calls, reads by name or patches.
public class CardTraitState
{
    public class ApplyingDamageParameters { }
}
