using System;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // The mods' panels, notices and icons, laid out in a frame 1080 units high that is scaled to the
    // screen's height
    internal static class PanelStack
    {
        // Kept as a switch of the process, not a field, because each mod has its own copy of this
        // class and all of them have to agree.
        private const string HiddenSwitch = "OnTogetherMods.PanelsHidden";

        // the screen's width in that frame: 1920 on a 16:9 screen, more on a wider one
        public static float Width
        {
            get { return Screen.width * 1080f / Screen.height; }
        }

        // while true, no mod draws its panels, notices or icons
        public static bool Hidden
        {
            get { return AppContext.TryGetSwitch(HiddenSwitch, out var hidden) && hidden; }
            set { AppContext.SetSwitch(HiddenSwitch, value); }
        }
    }
}
