// Stand-in for the game's CharacterState: only what the plugin calls, reads by name or patches.
public class CharacterState
{
    public class CharacterStateSetup { }
    public class AddStatusEffectParams { }
    public class StatusEffectStack { }
    public void AddStatusEffect() { }
    public void AddTrigger() { }
    public void InitialSetup() { }
    public void SetupStartingStatusEffects() { }
}
