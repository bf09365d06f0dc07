// Stand-in for Emote Sync, another mod of the game's: its plug-in, and FocusJoin.Joining, true while
// it is joining a player into a friend's focus. A host sets it.
using BepInEx;

namespace EmoteSync
{
    [BepInPlugin("cylatec.ontogether.emotesync", "Emote Sync", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class FocusJoin
    {
        public static bool Joining { get; set; }
    }
}
