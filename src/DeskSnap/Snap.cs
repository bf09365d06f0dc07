/*
 * Hooks the game's focus changes into the snapping controller. A Harmony postfix runs after each
 * SetFocus call and hands the player to SnapController.Instance, skipping when Instance is null.
 * The plugin's Awake sets the static log and settings, applies every patch, then builds a hidden
 * host object that survives scene loads and carries the controller.
 */
using HarmonyLib;

namespace DeskSnap
{
    // Each time the game sets a player's focus, the controller is told about it
    [HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
    internal static class SetFocusPatch
    {
        private static void Postfix(PlayerFocusController __instance)
        {
            try
            {
                SnapController.Instance?.OnFocusPicked(__instance);
            }
            catch (System.Exception e)
            {
                // The exception is logged and not rethrown, so a failure in the controller doesn't
                // escape the postfix into the game's SetFocus call.
                Plugin.Log.LogError(e);
            }
        }
    }

    [BepInEx.BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.desksnap";
        public const string PluginName = "Desk Snap";
        public const string PluginVersion = "0.2.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Settings Settings;

        private UnityEngine.GameObject _host;

        private void Awake()
        {
            // Log and Settings are set before patching and before SnapController exists, because
            // the patch and other classes read them statically.
            Log = Logger;
            Settings = new Settings(Config);
            new Harmony(PluginGuid).PatchAll();
            OnTogetherMods.Shared.IconBar.Patch();

            _host = new UnityEngine.GameObject("DeskSnap");
            // HideAndDontSave together with DontDestroyOnLoad keeps the host out of the hierarchy
            // and alive across scene changes.
            _host.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<SnapController>();

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Snapping is " +
                (Settings.Enabled.Value ? "on" : "off") + "; press " + Settings.ToggleKey.Value + " to turn it on or off.");
        }

        private void OnDestroy()
        {
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
        }
    }
}
