// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader: the loader's step that creates a plugin (not called by the plugin; the host calls it): one kept "BepInEx_Manager" GameObject gets the plugin component, so its Awake runs.
using System;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
