// Not a game type: the stand-ins' one lookup for the class names that game data holds (effect, trait and status
// classes), either a stand-in class name or an assembly-qualified "Namespace.Type, Assembly".
using System;
using System.Reflection;

internal static class GameClassNames
{
    internal static Type Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        Type type = Type.GetType(name, false) ?? typeof(GameClassNames).Assembly.GetType(name, false);
        if (type != null) return type;
        int comma = name.IndexOf(',');
        if (comma < 0) return null;
        string typeName = name.Substring(0, comma).Trim();
        string assemblyName = name.Substring(comma + 1).Split(',')[0].Trim();
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (assembly.GetName().Name == assemblyName)
                return assembly.GetType(typeName, false);
        return null;
    }
}
