// Placeholder: ClassicUpgradeStones.cs imports the game's ShinyShoe.DynamicText namespace but uses
// none of its types; C# needs at least one type in a namespace for the import to compile.
namespace ShinyShoe.DynamicText
{
    internal static class DynamicTextPlaceholder { }
}
