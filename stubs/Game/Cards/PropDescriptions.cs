// Stand-in for the game's PropDescriptions: editor descriptions of an effect's fields.
public class PropDescriptions
{
    public static readonly PropDescriptions DisplayNone = new PropDescriptions();
}
