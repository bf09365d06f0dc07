using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using EZhex1991.EZSoftBone;
using HarmonyLib;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DeskSnap.Example
{
    // Does the host's part around Desk Snap: loads it as BepInEx does, spawns players as the game
    // does, each with a desk that shows while they sit at it, and runs Unity's frames.
    public sealed class Host
    {
        public const float FrameSeconds = 1f / 30f;

        private static readonly AccessTools.FieldRef<PlayerFocusController, GameObject> Desk =
            AccessTools.FieldRefAccess<PlayerFocusController, GameObject>("_desk");

        private readonly GameObject _game;
        private readonly Dictionary<string, PlayerFocusController> _players = new();
        private readonly List<GameObject> _things = new();

        public Host()
        {
            _game = new GameObject("Game", typeof(TextChannelManager), typeof(TaskManager), typeof(FocusAreaManager), typeof(EventSystem));
            ScriptableSingleton<GameSettings>.I = new GameSettings();
            Plugin = Chainloader.Load(typeof(global::DeskSnap.Plugin), new GameObject("BepInEx_Manager"));
        }

        public BaseUnityPlugin Plugin { get; }
        public PlayerFocusController Me => _game.GetComponent<TextChannelManager>().MainFocusController;
        public TaskManager Tasks => _game.GetComponent<TaskManager>();
        public FocusAreaManager Areas => _game.GetComponent<FocusAreaManager>();

        public void LoadEmoteSync() => Chainloader.Load(typeof(EmoteSync.Plugin), new GameObject("Emote Sync"));

        public PlayerFocusController this[string name] => _players[name];

        // A player with a name tag, a tail, and a desk of a top and two legs, 1.4 m wide and ahead of
        // their feet; the desk is off until they sit.
        public PlayerFocusController Spawn(string name, float x, float z, float facing, ulong id, bool local = false)
        {
            var player = new GameObject(name, typeof(PlayerController), typeof(NetworkTransform), typeof(Animator),
                typeof(PlayerAnimationController), typeof(PlayerCustomizationController), typeof(BoxCollider));
            player.layer = LayerMask.NameToLayer("Player");
            player.GetComponent<BoxCollider>().center = new Vector3(0, 0.9f, 0);
            player.GetComponent<BoxCollider>().size = new Vector3(0.5f, 1.8f, 0.5f);
            var label = new GameObject("Name", typeof(TextMeshProUGUI));
            label.transform.SetParent(player.transform, false);
            player.GetComponent<PlayerController>().PlayerNameText = label.GetComponent<TextMeshProUGUI>();
            label.GetComponent<TextMeshProUGUI>().text = name;
            var tail = new GameObject("Tail", typeof(EZSoftBone));
            tail.transform.SetParent(player.transform, false);
            var tailMesh = new GameObject("Tail Mesh", typeof(SkinnedMeshRenderer));
            tailMesh.transform.SetParent(tail.transform, false);
            player.GetComponent<PlayerCustomizationController>().OutfitMeshRenderers[OutfitType.Tail] =
                tailMesh.GetComponent<SkinnedMeshRenderer>();

            var desk = new GameObject("Desk");
            desk.transform.SetParent(player.transform, false);
            Part(desk, "Top", new Vector3(0, 0.74f, 0.55f), new Vector3(1.4f, 0.04f, 0.7f));
            Part(desk, "Leg L", new Vector3(-0.65f, 0.36f, 0.55f), new Vector3(0.06f, 0.72f, 0.6f));
            Part(desk, "Leg R", new Vector3(0.65f, 0.36f, 0.55f), new Vector3(0.06f, 0.72f, 0.6f));
            desk.SetActive(false);

            var focus = player.AddComponent<PlayerFocusController>();
            Desk(focus) = desk;
            focus.owner = new PlayerID { id = new PackedULong { value = id } };
            _players[name] = focus;
            if (local) _game.GetComponent<TextChannelManager>().MainFocusController = focus;
            Place(name, x, z, facing);
            return focus;
        }

        private static void Part(GameObject desk, string name, Vector3 at, Vector3 size)
        {
            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(desk.transform, false);
            part.transform.localPosition = at;
            part.transform.localScale = size;
            part.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        }

        public void Place(string name, float x, float z, float facing)
            => _players[name].transform.SetPositionAndRotation(new Vector3(x, 0, z), Quaternion.Euler(0, facing, 0));

        public void Sit(string name, bool inArea = false)
            => _players[name].SetFocus(true, inArea ? _game.AddComponent<FocusAreaController>() : null);

        // A frame goes by after standing up, as no one sits down again in the same frame.
        public void Stand(string name)
        {
            _players[name].SetFocus(false);
            Run(FrameSeconds);
        }

        // Something in the way: a box with its centre and size, on the default layer, or a pet.
        public GameObject Box(Vector3 center, Vector3 size, bool pet = false)
        {
            var box = new GameObject(pet ? "Pet" : "Box", pet ? new[] { typeof(BoxCollider), typeof(PetController) } : new[] { typeof(BoxCollider) });
            box.transform.position = center;
            box.GetComponent<BoxCollider>().size = size;
            _things.Add(box);
            return box;
        }

        public void Press(KeyCode key)
        {
            Input.Press(key);
            Run(FrameSeconds);
        }

        // Moves the mouse to a point (from the top-left, as IMGUI has it) and clicks, then runs the
        // next frame too, where a click on an icon is acted on; true when the game takes the click,
        // which it doesn't while the pointer is over UI.
        public bool Click(float x, float y)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0);
            Input.Click();
            Run(FrameSeconds);
            var taken = !EventSystem.current.IsPointerOverGameObject();
            Run(FrameSeconds);
            return taken;
        }

        public void Run(float seconds)
        {
            for (var t = 0f; t < seconds - 1e-4f; t += FrameSeconds) Frames.Step(FrameSeconds);
        }

        // The notice's text and its rect on the 1080-high canvas, while it is shown.
        public (string Text, Rect Rect)? Notice()
        {
            var text = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t.transform.parent?.parent?.name == "OnTogetherMods DeskSnap Notice");
            if (text == null) return null;
            var box = (RectTransform)text.transform.parent;
            return (text.text, new Rect(box.anchoredPosition.x, -box.anchoredPosition.y, box.sizeDelta.x, box.sizeDelta.y));
        }

        // Takes every player and thing away, for a fresh start.
        public void Clear()
        {
            foreach (var thing in _players.Values.Select(p => p.gameObject).Concat(_things)) Object.Destroy(thing);
            _players.Clear();
            _things.Clear();
            Run(FrameSeconds);
        }
    }
}
