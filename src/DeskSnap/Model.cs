using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DeskSnap
{
    // The bounds of a desk, in the facing frame of the player sitting at it
    internal struct Span
    {
        /// <summary>
        /// Relative to the player's feet: Left is negative on their left and Right positive on
        /// their right.
        /// </summary>
        public float Left, Right;     // along the side they sit along
        /// <summary>
        /// Back is behind the feet and Front ahead of them, in the same units as the world.
        /// </summary>
        public float Back, Front;     // along the way they face

        public float Width
        {
            get { return Right - Left; }
        }

        public override string ToString()
        {
            return string.Format("left {0:0.00}, right {1:0.00}, back {2:0.00}, front {3:0.00}", Left, Right, Back, Front);
        }
    }

    internal sealed class Seat
    {
        public PlayerFocusController Player;
        public Vector3 Position;              // where they stand at their desk
        public Quaternion Facing;             // their own rotation around the up axis
        public Span Span;                     // the desk, measured from its meshes
        public string Name
        {
            get { return Game.NameOf(Player); }
        }
    }

    internal static class Desks
    {
        // A player's own rotation as around the up axis only
        public static Quaternion FacingOf(Transform t)
        {
            return Quaternion.Euler(0, t.eulerAngles.y, 0);
        }

        // the others who are at their own desk at this moment
        public static List<Seat> OthersAtDesks(PlayerFocusController me)
        {
            var seats = new List<Seat>();
            // players whose object is switched off are skipped
            foreach (var player in UnityEngine.Object.FindObjectsByType<PlayerFocusController>(FindObjectsSortMode.None))
            {
                // The player asking is left out, so the list holds only the others.
                if (player == me || !player.gameObject.activeInHierarchy || !IsAtFreeDesk(player))
                {
                    continue;
                }
                seats.Add(new Seat
                {
                    Player = player,
                    Position = player.transform.position,
                    Facing = FacingOf(player.transform),
                    Span = Measure(player)
                });
            }
            return seats;
        }

        // Whether a player is sitting at their own desk. A player standing at a seat spot
        // counts as not; otherwise their animation decides, if the game's settings list it,
        // and the desk being there if not
        public static bool IsAtFreeDesk(PlayerFocusController player)
        {
            if (Game.IsAtSeatSpot(player))
            {
                return false;
            }
            var desk = Game.Desk(player);
            var present = desk != null && desk.activeSelf;
            var animator = Game.AnimatorOf(player);
            if (animator == null)
            {
                return present;
            }
            ReadAnims();
            // Read every time, while the lists of desk and non-desk animations are refreshed at
            // most every five seconds.
            var now = animator.GetInteger(Game.AnimStateParam);
            if (DeskAnims.Contains(now))
            {
                return true;
            }
            if (NoDeskAnims.Contains(now))
            {
                return false;
            }
            // An animation in neither list, including one listed both ways, leaves the answer to
            // whether the desk is present and switched on.
            return present;
        }

        // Animations the game lists as landing at their own desk, and ones it doesn't. Read from
        // the game's settings, refreshed every few seconds
        private static readonly HashSet<int> DeskAnims = new HashSet<int>();
        private static readonly HashSet<int> NoDeskAnims = new HashSet<int>();
        /// <summary>
        /// Far enough in the past that the first call always reads the settings.
        /// </summary>
        private static float _animsReadAt = -100;

        // The rectangle a desk covers: the union of its shown meshes' bounding boxes, seen
        // from above, in the facing frame of the player sitting at it
        public static Span Measure(PlayerFocusController player)
        {
            var desk = Game.Desk(player);
            if (desk == null)
            {
                return Fallback;
            }
            var transform = player.transform;
            var facing = FacingOf(transform);
            var side = facing * Vector3.right;
            var ahead = facing * Vector3.forward;
            var feet = transform.position;
            var debug = Plugin.Settings.DebugLog.Value;
            // Starting from the extremes, so the first corner measured sets every edge.
            var span = new Span { Left = float.MaxValue, Right = float.MinValue, Back = float.MaxValue, Front = float.MinValue };
            var any = false;
            // renderers that are switched off, or under a switched-off part, are left out
            foreach (var renderer in desk.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.enabled || !IsShown(renderer.transform, desk.transform))
                {
                    continue;
                }
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                var bounds = mesh.bounds;
                var matrix = renderer.transform.localToWorldMatrix;
                // Per part, only so the debug log can report each part's width; the edges are
                // merged into the span afterwards.
                float partLeft = float.MaxValue, partRight = float.MinValue;
                // every corner of the mesh's bounding box, taken into the world and then
                // into the player's frame
                for (var corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner number pick the sign of x, y and z, going
                    // through all eight corners of the box.
                    var point = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                    // The mesh bounds are local to the part, so each corner is taken into the
                    // world before subtracting the feet; the up axis is then dropped by the two
                    // dot products.
                    var relative = matrix.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, point)) - feet;
                    var along = Vector3.Dot(relative, side);
                    var depth = Vector3.Dot(relative, ahead);
                    partLeft = Mathf.Min(partLeft, along);
                    partRight = Mathf.Max(partRight, along);
                    span.Back = Mathf.Min(span.Back, depth);
                    span.Front = Mathf.Max(span.Front, depth);
                }
                span.Left = Mathf.Min(span.Left, partLeft);
                span.Right = Mathf.Max(span.Right, partRight);
                any = true;
                if (debug)
                {
                    Plugin.Log.LogInfo(string.Format("  {0}'s desk part {1}: {2:0.00} to {3:0.00} across.", Game.NameOf(player), renderer.name, partLeft, partRight));
                }
            }
            // nothing measured, or a size no desk has: the usual size instead
            if (!any || span.Width < 0.2f || span.Width > 6 || span.Front - span.Back > 6)
            {
                if (debug)
                {
                    Plugin.Log.LogInfo("Couldn't measure " + Game.NameOf(player) + "'s desk, so using the usual size.");
                }
                return Fallback;
            }
            if (debug)
            {
                Plugin.Log.LogInfo(string.Format("{0}'s desk: {1}.", Game.NameOf(player), span));
            }
            return span;
        }

        // whether a renderer is actually switched on, up to the desk's own root
        // (GameObject.activeInHierarchy doesn't say this for a desk that is itself switched off)
        private static bool IsShown(Transform t, Transform desk)
        {
            // The desk root's own active flag is not checked, so a switched-off desk can still be
            // measured from its parts.
            for (; t != null && t != desk; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 1.2 wide, centred on the feet, reaching 0.5 behind and 0.8 ahead.
        /// </summary>
        private static readonly Span Fallback = new Span { Left = -0.6f, Right = 0.6f, Back = -0.5f, Front = 0.8f };

        private static void ReadAnims()
        {
            if (Time.unscaledTime - _animsReadAt < 5)
            {
                return;
            }
            // Stamped before reading, so missing settings are also retried only after five
            // seconds, and the lists are left empty until then.
            _animsReadAt = Time.unscaledTime;
            DeskAnims.Clear();
            NoDeskAnims.Clear();
            var settings = ScriptableSingleton<GameSettings>.I;
            var anims = settings != null ? Game.LandAnims(settings) : null;
            var isDesk = settings != null ? Game.LandIsDesk(settings) : null;
            if (anims == null || isDesk == null)
            {
                return;
            }
            // the two lists are parallel; an animation listed both as a desk one and as not
            // is left out of both
            var listedBoth = new HashSet<int>();
            // Lists of unequal length are read only as far as the shorter one.
            for (var i = 0; i < anims.Count && i < isDesk.Count; i++)
            {
                var forDesk = isDesk[i] ? DeskAnims : NoDeskAnims;
                // Checks the opposite set before adding, so an animation seen under both flags
                // ends up in neither.
                if ((isDesk[i] ? NoDeskAnims : DeskAnims).Contains(anims[i]))
                {
                    listedBoth.Add(anims[i]);
                }
                forDesk.Add(anims[i]);
            }
            DeskAnims.ExceptWith(listedBoth);
            NoDeskAnims.ExceptWith(listedBoth);
        }
    }

    internal static class Game
    {
        // Emote Sync, if it is installed: its plugin id and its property for asking
        private const string EmoteSyncGuid = "cylatec.ontogether.emotesync";
        private static System.Func<bool> _emoteSyncJoining;
        private static bool _lookedForEmoteSync;

        public static readonly int AnimStateParam = Animator.StringToHash("AnimState");
        public static readonly AccessTools.FieldRef<PlayerFocusController, GameObject> Desk =
            AccessTools.FieldRefAccess<PlayerFocusController, GameObject>("_desk");
        public static readonly AccessTools.FieldRef<PlayerFocusController, Vector3> PreFocusPosition =
            AccessTools.FieldRefAccess<PlayerFocusController, Vector3>("_preFocusPosition");
        public static readonly AccessTools.FieldRef<PlayerFocusController, Quaternion> PreFocusRotation =
            AccessTools.FieldRefAccess<PlayerFocusController, Quaternion>("_preFocusRotation");
        public static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
            AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");
        private static readonly AccessTools.FieldRef<PlayerAnimationController, Animator> AnimatorField =
            AccessTools.FieldRefAccess<PlayerAnimationController, Animator>("_animator");

        // the game settings' land animations and the desk flag beside each
        public static readonly AccessTools.FieldRef<GameSettings, List<int>> LandAnims =
            AccessTools.FieldRefAccess<GameSettings, List<int>>("_animationStates");
        public static readonly AccessTools.FieldRef<GameSettings, List<bool>> LandIsDesk =
            AccessTools.FieldRefAccess<GameSettings, List<bool>>("_isDesk");

        // sitting at their own desk right now
        public static bool IsAtOwnDesk(PlayerFocusController me)
        {
            return me != null && me.IsFocus && me.IsDesk && IsFreeFocus(me);
        }

        // not in any focus area the game knows about
        public static bool IsFreeFocus(PlayerFocusController me)
        {
            // Both the public focus area and the private active one have to be empty.
            return me.CurrentFocusAreaController == null && ActiveFocusArea(me) == null;
        }

        // Whether Emote Sync is joining a focus right now. It is looked up once; without it,
        // or with a version that lacks the property, this is always false
        public static bool EmoteSyncJoining()
        {
            if (!_lookedForEmoteSync)
            {
                _lookedForEmoteSync = true;
                PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(EmoteSyncGuid, out info) && info.Instance != null)
                {
                    var type = info.Instance.GetType().Assembly.GetType("EmoteSync.FocusJoin");
                    var getter = type != null ? AccessTools.PropertyGetter(type, "Joining") : null;
                    if (getter != null)
                    {
                        // Bound once as a static getter, so each call afterwards is a plain
                        // invoke.
                        _emoteSyncJoining = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), getter);
                    }
                }
                if (Plugin.Settings.DebugLog.Value)
                {
                    Plugin.Log.LogInfo(_emoteSyncJoining != null
                        ? "Found Emote Sync: desks snap after its focus joins too."
                        : "Emote Sync isn't installed (or is too old), so only your own picks are checked for joins.");
                }
            }
            return _emoteSyncJoining != null && _emoteSyncJoining.Invoke();
        }

        // Whether the focus area manager has the player standing at one of its seat spots
        public static bool IsAtSeatSpot(PlayerFocusController player)
        {
            var manager = NetworkSingleton<FocusAreaManager>.I;
            var transform = player.GetComponent<PurrNet.NetworkTransform>();
            if (manager == null || transform == null || manager.NetworkTransforms == null || manager.AreaIndexes == null)
            {
                return false;
            }
            var at = manager.NetworkTransforms.IndexOf(transform);
            // A negative area index means the transform is registered but not at a seat spot.
            return at >= 0 && at < manager.AreaIndexes.Count && manager.AreaIndexes[at] >= 0;
        }

        // the animator that reports a player's animation state
        public static Animator AnimatorOf(PlayerFocusController player)
        {
            var animationController = player.GetComponent<PlayerAnimationController>()
                ?? player.GetComponentInChildren<PlayerAnimationController>()
                ?? player.GetComponentInParent<PlayerAnimationController>();
            return animationController != null ? AnimatorField(animationController) : null;
        }

        // the trimmed name on the label over the player
        public static string NameOf(PlayerFocusController player)
        {
            var controller = player.GetComponent<PlayerController>();
            var text = controller != null && controller.PlayerNameText != null ? controller.PlayerNameText.text : null;
            // A fallback word, so messages built from this always have a name to show.
            return string.IsNullOrWhiteSpace(text) ? "your friend" : text.Trim();
        }

        // the network owner's id, or 0 without an owner
        public static ulong IdOf(PlayerFocusController player)
        {
            var owner = player.owner;
            // A player without an owner and one whose owner id is 0 both come back as 0.
            return owner.HasValue ? owner.Value.id.value : 0;
        }

        // Move the player where they should end up standing: position, rotation, and the
        // tail settling into its new place instead of sweeping across
        public static void MoveSeated(PlayerFocusController me, Vector3 position, Quaternion rotation)
        {
            me.transform.SetPositionAndRotation(position, rotation);
            // The move is pushed to physics now, so colliders and queries in the same frame see
            // the new place.
            Physics.SyncTransforms();
            // Both stored pre-focus values are overwritten, so leaving focus returns the player to
            // the new place rather than the old.
            PreFocusPosition(me) = position;
            PreFocusRotation(me) = rotation;
            ResetTail(me);
        }

        // The tail's soft bones keep their world positions between physics steps, so after a
        // move they would swing over from where they were. SetRestState puts every bone back
        // on its resting place from the new transforms
        private static void ResetTail(PlayerFocusController me)
        {
            var customization = me.GetComponent<PlayerCustomizationController>();
            SkinnedMeshRenderer renderer;
            if (customization == null || !customization.OutfitMeshRenderers.TryGetValue(OutfitType.Tail, out renderer) ||
                renderer == null || renderer.transform.parent == null)
            {
                return;
            }
            var soft = renderer.transform.parent.GetComponent<EZhex1991.EZSoftBone.EZSoftBone>();
            if (soft != null)
            {
                soft.SetRestState();
            }
        }
    }
}
