/*
 * Sets up the one Host that every test class shares. xUnit constructs the class anew for each
 * test, so the constructor's reset runs before every test. Parallel runs are turned off because
 * all tests drive that same static host and its settings.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using DeskSnap.Example;
using UnityEngine;
using OnTogetherMods.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskSnap.Tests
{
    // One game for every test, as a loaded plug-in's patches and settings belong to the process; each
    // test starts with no players, the default settings and no notice up.
    public abstract class Scene
    {
        protected static readonly StringWriter Log = new();
        /// <summary>
        /// Declared after Log, so Log already exists when Start redirects the console into it;
        /// static initializers run in textual order.
        /// </summary>
        protected static readonly Host Host = Start();
        protected const float Frame = DeskSnap.Example.Host.FrameSeconds;
        /// <summary>
        /// Counter for friends given no id. It starts at 100 so these ids never clash with the
        /// small ids that tests pass.
        /// </summary>
        private static ulong _ids = 100;

        private static Host Start()
        {
            // One folder per process, so one run's config file does not carry into another run.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "desksnap-tests-" + Environment.ProcessId);
            Console.SetOut(Log);
            return new Host();
        }

        protected Scene()
        {
            Host.Clear();
            foreach (var setting in new ConfigEntryBase[] { S.ToggleKey, S.Enabled, S.Gap, S.Range, S.ShowNotices, S.ShowIcon, S.DebugLog })
                setting.BoxedValue = setting.DefaultValue;
            PanelStack.Hidden = false;
            Host.Tasks.IsWriting = false;
            EmoteSync.FocusJoin.Joining = false;
            Host.Areas.NetworkTransforms.Clear();
            Host.Areas.AreaIndexes.Clear();
            Game.LandAnims(ScriptableSingleton<GameSettings>.I).Clear();
            Game.LandIsDesk(ScriptableSingleton<GameSettings>.I).Clear();
            // Long enough for notices to run out and the animation lists to be read again.
            Host.Run(5.1f);
            // Cleared after the settling run, so each test sees only its own log lines.
            Log.GetStringBuilder().Clear();
        }

        internal static Settings S => Plugin.Settings;
        protected static string Notice => Host.Notice()?.Text;

        protected static PlayerFocusController Friend(string name, float x, float z, float facing = 0, ulong id = 0)
        {
            // An id of 0 takes the next counter value; any other id is used as given, even when
            // shared.
            var friend = Host.Spawn(name, x, z, facing, id == 0 ? ++_ids : id);
            Host.Sit(name);
            return friend;
        }

        protected static PlayerFocusController Me(float x, float z, float facing = 0, ulong id = 1)
            => Host.Spawn("You", x, z, facing, id, local: true);

        protected static void AssertAt(PlayerFocusController player, float x, float z, float facing = 0)
        {
            Assert.Equal(x, player.transform.position.x, 2);
            Assert.Equal(z, player.transform.position.z, 2);
            // Positions must match to two decimals and facing to within half a degree.
            Assert.True(Quaternion.Angle(player.transform.rotation, Quaternion.Euler(0, facing, 0)) < 0.5f);
        }
    }
}
