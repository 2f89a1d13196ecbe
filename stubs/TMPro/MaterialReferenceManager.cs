// Stand-in for TextMesh Pro (TMPro)'s TMPro.MaterialReferenceManager: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public static class MaterialReferenceManager { }
}
