/*
 * Plays Desk Snap through the shared Host. Friends spawn and sit at once and the local player
 * spawns; each test then sits, stands, presses keys or clicks, advances time with Host.Run, and
 * checks the player's position, the notice and the captured log. The snap happens at the sit
 * itself, so a position can be asserted before any Run, while notices need time to pass. The
 * recurring 1.43 is the usual desk's 1.40 width plus a 0.03 gap, the values Rules passes
 * explicitly.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EZhex1991.EZSoftBone;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace DeskSnap.Tests
{
    // A test for each of Desk Snap's jobs, played through the host as a player would.
    public class Jobs : Scene
    {
        /// <summary>
        /// Where BepInEx keeps this plug-in's settings, inside the per-process folder that Scene
        /// sets.
        /// </summary>
        private static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

        /// <summary>
        /// Sets Game's private static _lookedForEmoteSync back to false through Harmony's field
        /// reference. Tests that load the emote-sync plug-in, or that expect its debug line, call
        /// this after earlier tests have already run.
        /// </summary>
        internal static void ForgetEmoteSync() => AccessTools.StaticFieldRefAccess<bool>(typeof(Game), "_lookedForEmoteSync") = false;

        [Fact]
        public void LoadingReadsTheConfigAndUnloadingRemovesTheController()
        {
            Assert.Contains("ToggleKey = F3", File.ReadAllText(ConfigPath));
            // Both values are written to the file, so the reload below must read them back: the
            // load line names F8 and says snapping is off.
            S.Enabled.Value = false;
            S.ToggleKey.Value = KeyCode.F8;
            var plugin = Chainloader.PluginInfos[Plugin.PluginGuid].Instance;
            // Destroying the plug-in component has to take its SnapController with it.
            Object.Destroy(plugin);
            Assert.Null(Object.FindAnyObjectByType<SnapController>());

            // The next game: a fresh process has none of the last one's patches.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Chainloader.Load(typeof(Plugin), plugin.gameObject);
            Assert.Contains("[Info   :Desk Snap] Desk Snap 0.2.0 loaded. Snapping is off; press F8 to turn it on or off.", Log.ToString());
            Assert.NotNull(Object.FindAnyObjectByType<SnapController>());
            // A single postfix shows that the reload patched the pointer check once, not on top of
            // an old patch.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(EventSystem), "IsPointerOverGameObject")).Postfixes);
        }

        [Fact]
        public void SittingNearAFriendLinesUpBesideTheirDesk()
        {
            Friend("Ana", 0, 0);
            // The player starts at (2, 0.4) facing 20 degrees, on Ana's +x side. It lands at 1.43
            // facing her way, and the move is √(0.57² + 0.4²) ≈ 0.70 m, as the log reports.
            var me = Me(2, 0.4f, 20);
            Host.Sit("You");
            AssertAt(me, 1.43f, 0);
            Host.Run(0.1f);
            Assert.Equal("Snapped next to Ana's desk. Press F3 to turn snapping off.", Notice);
            Assert.Contains("Snapped next to Ana's desk (moved 0.70 m).", Log.ToString());
        }

        [Fact]
        public void ATakenSpotGrowsTheRowAndNoRoomGivesTheFirstSidesReason()
        {
            Friend("Ana", 0, 0);
            Friend("Bo", 1.43f, 0);
            // Bo already holds Ana's 1.43 spot, so the row grows past him to 2.86.
            var me = Me(0.5f, -2);
            Host.Sit("You");
            AssertAt(me, 2.86f, 0);

            Host.Stand("You");
            Host.Place("You", -0.5f, -2, 0);
            // The thin box stands inside the left spot around -1.43, which is tried first from
            // this seat. The low wide box covers the row's free end at 2.86, so neither side has
            // room.
            Host.Box(new Vector3(-1f, 0.9f, 0), new Vector3(0.1f, 0.5f, 0.5f));
            Host.Box(new Vector3(2.86f, 0.3f, 0), new Vector3(1, 0.4f, 1));
            Host.Sit("You");
            Host.Run(0.1f);
            AssertAt(me, -0.5f, -2);
            // With both sides refused, the notice gives the reason for the side tried first, and
            // the player stays put.
            Assert.Equal("No room next to Ana's desk: something's in the way", Notice);
        }

        [Fact]
        public void OnlyFriendsSittingAtTheirOwnDeskCount()
        {
            // None of these friends counts. Ana is inactive, Bo spawned but never sat, Cy is
            // listed with area index 0 rather than -1, and Di plays state 7, which is listed as
            // not a desk.
            Friend("Ana", 0, 0).gameObject.SetActive(false);
            Host.Spawn("Bo", 2.5f, 0, 0, 2);
            var cy = Friend("Cy", 0, -2.5f);
            Host.Areas.NetworkTransforms.Add(cy.GetComponent<PurrNet.NetworkTransform>());
            Host.Areas.AreaIndexes.Add(0);
            Friend("Di", 2, -2).GetComponent<Animator>().SetInteger(Game.AnimStateParam, 7);
            Game.LandAnims(ScriptableSingleton<GameSettings>.I).Add(7);
            Game.LandIsDesk(ScriptableSingleton<GameSettings>.I).Add(false);
            Host.Run(5.1f);
            var me = Me(1, -1);
            Host.Sit("You");
            Host.Run(0.1f);
            AssertAt(me, 1, -1);
            Assert.Null(Notice);
        }

        [Fact]
        public void TheKeyTogglesSnappingAndTheChoiceLastsIntoTheNextGame()
        {
            Friend("Ana", 0, 0);
            var me = Me(1, -1);
            Host.Sit("You");
            // While the game reports typing, the key is ignored and snapping stays on.
            Host.Tasks.IsWriting = true;
            Host.Press(KeyCode.F3);
            Assert.True(S.Enabled.Value);

            Host.Tasks.IsWriting = false;
            Host.Press(KeyCode.F3);
            AssertAt(me, 1, -1);
            Assert.Equal("Desk Snap off. You're back where you sat down.", Notice);
            // Reading the file through a fresh ConfigFile shows that the off state was saved for
            // the next game.
            Assert.False(new Settings(new ConfigFile(ConfigPath, false)).Enabled.Value);

            Host.Press(KeyCode.F3);
            AssertAt(me, 1.43f, 0);
            Assert.Equal("Desk Snap on. Snapped next to Ana's desk. Press F3 to turn snapping off.", Notice);
            Host.Stand("You");
            // While standing there is nothing to undo, so the off notice is short. Turning
            // snapping back on gives the hint instead of a snap.
            Host.Press(KeyCode.F3);
            Assert.Equal("Desk Snap off", Notice);
            Host.Press(KeyCode.F3);
            Assert.Equal("Desk Snap on. Sit at your desk near a friend's desk to line up beside it.", Notice);
        }

        [Fact]
        public void TheIconShowsTheStateAndAClickOnItTogglesOnce()
        {
            Host.Run(Frame);
            // The 32-pixel icon ends 12 pixels short of the right and bottom edges of the 1920 by
            // 1080 screen: 1876 + 32 + 12 = 1920 and 1036 + 32 + 12 = 1080.
            Assert.Equal(new Rect(1876, 1036, 32, 32), GUI.Drawn[0].Rect);
            Assert.Equal(2, GUI.Drawn.Count);

            // One click turns snapping off from its default of on and brings up the icon's
            // tooltip.
            Assert.False(Host.Click(1890, 1050));
            Assert.False(S.Enabled.Value);
            Assert.Equal(new[] { "Desk Snap (F3)" }, GUI.Drawn.FindAll(d => d.Texture == null).ConvertAll(d => d.Text));
            Assert.Single(GUI.Drawn, d => d.Texture != null);
            Assert.True(Host.Click(500, 500));
            Assert.False(S.Enabled.Value);

            PanelStack.Hidden = true;
            Host.Run(Frame);
            Assert.Empty(GUI.Drawn);
            PanelStack.Hidden = false;
            S.ShowIcon.Value = false;
            Host.Run(Frame);
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void NoticesShowAtTheTopForThreeSecondsAndCloseTheNamesTags()
        {
            Friend("<b><i>Ana", 0, 0);
            Me(1, -1);
            S.ShowNotices.Value = false;
            Host.Sit("You");
            Host.Run(0.1f);
            Assert.Null(Notice);

            Host.Stand("You");
            Host.Place("You", 1, -1, 0);
            S.ShowNotices.Value = true;
            Host.Sit("You");
            Host.Run(0.1f);
            var (text, rect) = Host.Notice().Value;
            // The name's open <b><i> tags are closed, newest first, so they do not spill over the
            // rest of the notice.
            Assert.Equal("Snapped next to <b><i>Ana</i></b>'s desk. Press F3 to turn snapping off.", text);
            Assert.Equal(140, rect.y);
            Assert.Equal(1920, rect.x * 2 + rect.width, 2);
            PanelStack.Hidden = true;
            Host.Run(Frame);
            Assert.Null(Notice);
            PanelStack.Hidden = false;
            // 0.1 s + one frame + 2.5 s is still under three seconds; the next 0.5 s passes it.
            Host.Run(2.5f);
            Assert.NotNull(Notice);
            Host.Run(0.5f);
            Assert.Null(Notice);
        }

        [Fact]
        public void AnEmoteSyncJoinWaitsAndTakesTheFriendFirstSeenAtADesk()
        {
            // Emote Sync stays loaded for the rest of the process, so it is loaded only if
            // missing, and the flag is then cleared.
            if (!Chainloader.PluginInfos.ContainsKey("cylatec.ontogether.emotesync")) Host.LoadEmoteSync();
            ForgetEmoteSync();
            var me = Me(1, -1);
            Host.Sit("You");
            // Ana sits after the player is already seated, and with no join in progress that moves
            // nobody.
            Friend("Ana", 1, -2.2f);
            Host.Run(1);
            AssertAt(me, 1, -1);

            Host.Stand("You");
            Host.Stand("Ana");
            EmoteSync.FocusJoin.Joining = true;
            S.Range.Value = 1;
            Host.Sit("You");
            // Bo sits 1.5 m away, beyond the range of 1, so the waiting player does not move yet.
            Friend("Bo", 2.5f, -1);
            Host.Run(0.5f);
            AssertAt(me, 1, -1);
            S.Range.Value = 3;
            Host.Sit("Ana");
            Host.Run(0.5f);
            // 1.07 is 2.5 − 1.43, Bo's left spot. Bo was seen at a desk before Ana, so he is taken
            // once range 3 covers him, even though Ana, 1.2 m away, is nearer.
            AssertAt(me, 1.07f, -1);
        }

        [Fact]
        public void WhenTwoSnapIntoOneSpotTheHigherIdMovesOnAtMostThreeTimes()
        {
            Friend("Ana", 0, 0);
            // The player, id 9, snaps to 1.43. Each friend, id 3, then sits in the player's spot,
            // pushing the player on to 2.86, 4.29 and 5.72. When Ed takes 5.72, the player stays,
            // because a fourth move would pass the limit.
            var me = Me(1, -1, id: 9);
            Host.Sit("You");
            foreach (var (name, x) in new[] { ("Bo", 1.43f), ("Cy", 2.86f), ("Di", 4.29f), ("Ed", 5.72f) })
            {
                Friend(name, x, 0, id: 3);
                Host.Run(0.3f);
            }
            AssertAt(me, 5.72f, 0);
            Assert.Equal(3, Log.ToString().Split("moving along the row").Length - 1);
        }

        [Fact]
        public void StandingUpLeavesThePlayerWhereTheySnappedAndTheNextSitStartsAfresh()
        {
            Friend("Ana", 0, 0);
            var me = Me(1, -1);
            Host.Sit("You");
            var tail = me.GetComponentInChildren<EZSoftBone>();
            Assert.Equal(tail.transform.position, tail.BonePosition);
            // A second sit keeps the first sit's spot, which is where turning off returns to.
            Host.Sit("You");
            Host.Press(KeyCode.F3);
            AssertAt(me, 1, -1);

            Host.Press(KeyCode.F3);
            Host.Stand("You");
            Host.Run(Frame);
            AssertAt(me, 1.43f, 0);
            Host.Place("You", 2, -0.5f, 0);
            // This sit starts afresh, so turning off returns to where this sit began.
            Host.Sit("You");
            Host.Press(KeyCode.F3);
            AssertAt(me, 2, -0.5f);
        }

        [Fact]
        public void TheDebugLogSaysWhatWasMeasuredAndWhatWasInTheWay()
        {
            S.DebugLog.Value = true;
            ForgetEmoteSync();
            Friend("Ana", 0, 0);
            var me = Me(1, -1);
            Host.Box(new Vector3(1.9f, 0.6f, 0.55f), new Vector3(0.2f, 0.2f, 0.2f));
            Host.Box(new Vector3(-0.7f, 0.9f, 0), new Vector3(0.1f, 0.1f, 0.1f));
            Host.Sit("You");
            Host.Stand("You");
            // Far from Ana, no desk lies within the default 3 m range, and the log counts her as
            // the one desk out of range.
            Host.Place("You", 9, 9, 0);
            Host.Sit("You");
            var log = Log.ToString();
            foreach (var line in new[]
                     {
                         "Ana's desk part Top: -0.70 to 0.70 across.", "Ana's desk: left -0.70, right 0.70, back 0.20, front 0.90.",
                         "No room for the desk: Box is there.", "Between the desks: Box.", "Emote Sync",
                         "No desk to snap to (1 other desks out, none within 3 m)."
                     })
                Assert.Contains(line, log);
        }
    }
}
