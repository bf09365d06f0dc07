using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DeskSnap.Example
{
    // Loads Desk Snap and plays the game around it from a script: one command a line, from the file
    // named on the command line or from standard input. Lines starting with # are skipped.
    public static class Program
    {
        public static void Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var host = new Host();
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            var ids = 0ul;
            for (string line; (line = input.ReadLine()) != null;)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith('#')) continue;
                Console.WriteLine("> " + line.Trim());
                float F(int i) => float.Parse(words[i]);
                bool On(int i) => words[i] is "on" or "hidden" or "desk" or "true";
                var moves = true;
                try
                {
                    switch (words[0])
                    {
                        // me|friend NAME X Z FACING [ID]: a player, the local one or a friend; ids count up unless given
                        case "me":
                        case "friend":
                            host.Spawn(words[1], F(2), F(3), F(4), words.Length > 5 ? ulong.Parse(words[5]) : ++ids, words[0] == "me");
                            break;
                        case "place": // NAME X Z FACING
                            host.Place(words[1], F(2), F(3), F(4));
                            break;
                        case "sit": // NAME [area]: at their own desk, or in a focus area
                            host.Sit(words[1], words.Length > 2);
                            break;
                        case "stand": // NAME
                            host.Stand(words[1]);
                            break;
                        case "on": // on|off NAME [DESK PART]: switches a player, or a part of their desk
                        case "off":
                            var target = host[words[1]].transform;
                            if (words.Length > 2) target = target.gameObject.GetComponentsInChildren<Transform>(true).First(t => t.name == string.Join(' ', words[2..]));
                            target.gameObject.SetActive(words[0] == "on");
                            break;
                        case "spot": // NAME AREA: the player stands at a focus area's seat spot; -1 leaves it
                            host.Areas.NetworkTransforms.Add(host[words[1]].GetComponent<PurrNet.NetworkTransform>());
                            host.Areas.AreaIndexes.Add(int.Parse(words[2]));
                            break;
                        case "anim": // NAME STATE: the player's animation state
                            host[words[1]].GetComponent<Animator>().SetInteger(Animator.StringToHash("AnimState"), int.Parse(words[2]));
                            break;
                        case "land": // STATE desk|nodesk: the game's settings list the state as at a desk or not
                            var settings = Traverse.Create(ScriptableSingleton<GameSettings>.I);
                            settings.Field<System.Collections.Generic.List<int>>("_animationStates").Value.Add(int.Parse(words[1]));
                            settings.Field<System.Collections.Generic.List<bool>>("_isDesk").Value.Add(On(2));
                            break;
                        case "box": // X Y Z W H D: something in the way, its centre and size
                            host.Box(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6)));
                            break;
                        case "pet": // X Z
                            host.Box(new Vector3(F(1), 0.4f, F(2)), new Vector3(0.5f, 0.8f, 0.5f), pet: true);
                            break;
                        case "key": // KEY: pressed for one frame
                            host.Press(Enum.Parse<KeyCode>(words[1], true));
                            break;
                        case "typing": // on|off: typing in chat
                            host.Tasks.IsWriting = On(1);
                            moves = false;
                            break;
                        case "mouse": // X Y: from the top-left of the 1920x1080 screen
                            Input.mousePosition = new Vector3(F(1), Screen.height - F(2), 0);
                            host.Run(Host.FrameSeconds);
                            moves = false;
                            break;
                        case "click": // X Y
                            Console.WriteLine(host.Click(F(1), F(2)) ? "  the game takes the click" : "  the click stays off the game");
                            break;
                        case "panels": // hidden|shown: the mods' panels, as a mod that hides them does
                            AppContext.SetSwitch("OnTogetherMods.PanelsHidden", On(1));
                            moves = false;
                            break;
                        case "set": // SECTION KEY VALUE: a setting, changed as a config manager does
                            host.Plugin.Config[words[1], words[2]].SetSerializedValue(words[3]);
                            moves = false;
                            break;
                        case "emotesync": // loads the Emote Sync plug-in
                            host.LoadEmoteSync();
                            moves = false;
                            break;
                        case "joining": // on|off: Emote Sync's FocusJoin.Joining
                            EmoteSync.FocusJoin.Joining = On(1);
                            moves = false;
                            break;
                        case "wait": // SECONDS
                            host.Run(F(1));
                            break;
                        case "screen": // what the screen shows
                            Show(host);
                            moves = false;
                            break;
                        default:
                            Console.WriteLine("  unknown command");
                            moves = false;
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or
                                              System.Collections.Generic.KeyNotFoundException or InvalidOperationException)
                {
                    Console.WriteLine("  can't do that: " + e.Message);
                    moves = false;
                }
                // The game goes on between commands: a frame after each one.
                if (words[0] is not ("key" or "click" or "mouse" or "wait" or "screen")) host.Run(Host.FrameSeconds);
                if (moves && host.Me != null)
                    Console.WriteLine($"  {host.Me.name} at ({host.Me.transform.position.x:0.00}, {host.Me.transform.position.z:0.00}) facing {host.Me.transform.eulerAngles.y:0}");
            }
        }

        private static void Show(Host host)
        {
            var notice = host.Notice();
            Console.WriteLine(notice == null ? "  no notice" : $"  notice \"{notice.Value.Text}\" at {notice.Value.Rect}");
            foreach (var (rect, texture, text) in GUI.Drawn)
            {
                Console.WriteLine(texture == null ? $"  tooltip \"{text.Replace("\n", " / ")}\" at {rect}"
                    : texture.width == 16 ? $"  icon at {rect}" : $"  green dot at {rect}");
            }
        }
    }
}
