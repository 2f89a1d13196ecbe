// Stand-in for the game's ShinyShoe.AppManager: the running build's version and the platform services (installed DLC).
using System.Collections.Generic;

namespace ShinyShoe
{
    public class AppManager
    {
        public static BuildVersion BuildVersion { get; set; }

        public static Services PlatformServices { get; set; } = new Services();

        public class Services
        {
            public List<DLC> InstalledDlcs = new List<DLC>();

            public bool IsDlcInstalled(DLC dlc) => InstalledDlcs.Contains(dlc);
        }
    }
}
