// Stand-in for BepInEx's BepInEx.BaseUnityPlugin: a plugin component whose Logger is named after its [BepInPlugin] name.
using System;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}
