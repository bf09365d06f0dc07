/*
 * Exercises the shared helpers directly. PlayerNames reads names and balances their tags, TextBox
 * is a canvas-backed TextMeshPro label, and IconBar with PanelStack lays out the corner icons.
 * Text sizes come from the UI stub's length-based measure, and screen size and mouse position are
 * set by plain assignment.
 */
using System.Linq;
using HarmonyLib;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;
using Xunit;

namespace DeskSnap.Tests
{
    // The code the family of mods shares: player names, text boxes, the icon bar and its frame.
    public class Shared : Scene
    {
        [Fact]
        public void ForTextClosesWhatANameLeavesOpenNewestFirst()
        {
            Assert.Equal("<b><i>Ana</i></b>", PlayerNames.ForText("<b><i>Ana"));
            Assert.Equal("<b><i><b>Ana</b></i></b>", PlayerNames.ForText("<b><i><b>Ana</b>"));
            // A hex colour tag is closed with </color>.
            Assert.Equal("<#ff0000><size=9>Ana</size></color>", PlayerNames.ForText("<#ff0000><size=9>Ana"));
            // Inside noparse nothing else is a tag, so only noparse is closed; once noparse is
            // closed, nothing is left open.
            Assert.Equal("<noparse><b>Ana</noparse>", PlayerNames.ForText("<noparse><b>Ana"));
            Assert.Equal("<noparse><b></noparse>Ana", PlayerNames.ForText("<noparse><b></noparse>Ana"));
            // Sprite and line-break tags take no closer.
            Assert.Equal("<sprite=1><br>Ana", PlayerNames.ForText("<sprite=1><br>Ana"));
        }

        [Fact]
        public void NamesAreReadFromTheLabelOverThePlayer()
        {
            var ana = Host.Spawn("Ana", 0, 0, 0, 2).GetComponent<PlayerController>();
            // Spaces around the label are trimmed and the open <b> is closed; a label of only
            // spaces gives null.
            ana.PlayerNameText.text = "  <b>Ana ";
            Assert.Equal("<b>Ana</b>", PlayerNames.Of(ana));
            ana.PlayerNameText.text = "  ";
            Assert.Null(PlayerNames.Of(ana));
            // Plain swaps '<' for '‹' so no tag can form; WithoutTags drops the tags entirely.
            Assert.Equal("a‹b", PlayerNames.Plain("a<b"));
            Assert.Equal("Ana", PlayerNames.WithoutTags("<color=red><b>Ana</b>"));

            var font = new TMP_FontAsset();
            ana.PlayerNameText.font = font;
            // After a second passes, the name-tag font is found, and a text box made afterwards
            // uses it.
            Host.Run(1.1f);
            Assert.Same(font, PlayerNames.NameTagFont());
            var box = new TextBox("Font", TextAlignmentOptions.Center);
            box.Measure("Ana");
            Assert.Same(font, Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Last().font);
            box.Destroy();
        }

        [Fact]
        public void ATextBoxIsMeasuredDrawnWhereGivenAndShownOnlyWhileDrawn()
        {
            // measured and drawn from outside OnGUI, as in Update, by the first box of the process
            AccessTools.StaticFieldRefAccess<bool>(typeof(TextBox), "_lookedForBox") = false;
            var box = new TextBox("Test", TextAlignmentOptions.Center);
            bool Shown() => Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Any(c => c.name == "OnTogetherMods Test");
            Assert.Equal(new Vector2(132, 42), box.Measure("Desk Snap on"));
            box.Draw(new Rect(10, 20, 132, 42), "Desk Snap on");
            // The box's parent RectTransform takes the GUI rect, with y negated because GUI y
            // counts down from the top.
            var rect = (RectTransform)Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Single(t => t.text == "Desk Snap on").transform.parent;
            Assert.Equal((10f, -20f, 132f, 42f), (rect.anchoredPosition.x, rect.anchoredPosition.y, rect.sizeDelta.x, rect.sizeDelta.y));
            // A drawn box shows at the next LateUpdate and disappears at the one after unless it
            // is drawn again.
            Frames.Step(Frame);
            box.LateUpdate();
            Assert.True(Shown());
            Frames.Step(Frame);
            box.LateUpdate();
            Assert.False(Shown());

            box.Draw(new Rect(10, 20, 132, 42), "Desk Snap on");
            PanelStack.Hidden = true;
            box.LateUpdate();
            Assert.False(Shown());
            box.Destroy();
            Assert.DoesNotContain(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None), c => c.name == "OnTogetherMods Test");
        }

        [Fact]
        public void TheIconIsDrawnTopRowFirstInThePalettesColours()
        {
            Host.Run(Frame);
            var icon = (Texture2D)GUI.Drawn[0].Texture;
            // The clear pixel at y 15, the opaque one at y 0, and the equal and unequal pairs pin
            // which row comes first and how palette entries map to colours.
            Assert.Equal(0, icon.GetPixel(1, 15).a);
            Assert.Equal(1, icon.GetPixel(1, 0).a);
            Assert.NotEqual(icon.GetPixel(1, 6), icon.GetPixel(2, 4));
            Assert.Equal(icon.GetPixel(0, 7), icon.GetPixel(1, 0));
        }

        private sealed class OtherMod : MonoBehaviour
        {
            /// <summary>
            /// A second mod that draws into the same bar from its own OnGUI, with its own key and
            /// note.
            /// </summary>
            private void OnGUI() => IconBar.Draw("Other", 10, Icon.Pixels, IconBar.State.Off, "Other", KeyCode.F4, "Its note");
        }

        [Fact]
        public void IconsStandInOrderAndScaleWithTheScreensHeight()
        {
            var other = new GameObject("Other", typeof(OtherMod));
            try
            {
                Screen.width = 3440;
                Screen.height = 1440;
                Input.mousePosition = new Vector3(3410, 30, 0);
                Host.Run(2 * Frame);
                // The screen is 1440/1080 = 4/3 of the reference height, so the panel is 3440 ÷
                // 4/3 = 2580 wide and a 32-pixel icon is 42.67 wide.
                Assert.Equal(2580, PanelStack.Width);
                // 3440 − 3381.33 = 58.67 = 44 × 4/3, the same inset as at 1920 by 1080, and the
                // two icons stand 50.67 = 38 × 4/3 apart.
                Assert.Equal(new[] { 3330.67f, 3381.33f }, GUI.Drawn.Where(d => d.Texture?.width == 16).Select(d => (float)System.Math.Round(d.Rect.x, 2)));
                Assert.Equal(42.67f, GUI.Drawn[0].Rect.width, 2);
                // The mouse at x 3410 falls on the right-hand icon, whose tooltip puts the note on
                // a second line.
                Assert.Contains(GUI.Drawn, d => d.Text == "Other (F4)\nIts note");
            }
            finally
            {
                // The screen goes back to 1920 by 1080 because later tests assert positions on
                // that screen.
                Object.Destroy(other);
                (Screen.width, Screen.height) = (1920, 1080);
            }
        }
    }
}
