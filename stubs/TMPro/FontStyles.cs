// Stand-in for TextMesh Pro's TMPro.FontStyles: text style flags.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }
}
