/*
 * Carries out desk snapping for the local player: OnFocusPicked records where they sat and tries a
 * snap, and Update then handles the toggle key or icon and retries for a short window. TrySnap
 * picks a friend's desk in range, asks Row.TryPlace for a spot beside it and hands that spot to
 * MoveTo, which moves the seated player and opens a settle window. During that window Settle moves
 * the player along the row if another desk has landed on theirs. All of this shares the per-sit
 * fields, which ClearSit resets when the sit ends, and short notices are queued by Notice and
 * drawn in OnGUI.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using OnTogetherMods.Shared;
using TMPro;
using UnityEngine;

namespace DeskSnap;

internal sealed class Settings
{
    public readonly ConfigEntry<KeyCode> ToggleKey;
    public readonly ConfigEntry<bool> Enabled;

    public readonly ConfigEntry<float> Gap;
    public readonly ConfigEntry<float> Range;

    public readonly ConfigEntry<bool> ShowNotices;
    public readonly ConfigEntry<bool> ShowIcon;
    public readonly ConfigEntry<bool> DebugLog;

    public Settings(ConfigFile config)
    {
        // Update reads this key each frame, and Toggle acts on it unless the player is typing.
        ToggleKey = config.Bind("Keys", "ToggleKey", KeyCode.F3,
            "Turns snapping on and off. If you're sitting at your desk, turning it on snaps " +
            "you next to a friend's desk right away, and turning it off moves you back to " +
            "where you sat down.");

        // Toggle writes this entry, so the on/off state is saved in the config file.
        Enabled = config.Bind("Snap", "Enabled", true,
            "When you sit down at your desk near a friend's desk, move yours into line beside " +
            "it, facing the same way. ToggleKey changes this, and it's remembered between games.");
        // AcceptableValueRange keeps Gap between 0 and 0.5 m, and Range below between 1 and 10 m.
        Gap = config.Bind("Snap", "Gap", 0.03f,
            new ConfigDescription("Space between the two desks, in metres.",
                new AcceptableValueRange<float>(0f, 0.5f)));
        Range = config.Bind("Snap", "Range", 3f,
            new ConfigDescription("How close to a friend you need to sit (in metres) for your " +
                                  "desk to snap next to theirs.",
                new AcceptableValueRange<float>(1f, 10f)));

        ShowNotices = config.Bind("Display", "ShowNotices", true,
            "Show a short message at the top of the screen when your desk snaps or you press ToggleKey.");
        ShowIcon = config.Bind("Display", "ShowIcon", true,
            "Show a desk icon in the row of mod icons at the bottom-right, with a green dot while " +
            "snapping is on. Clicking it does what ToggleKey does.");

        DebugLog = config.Bind("Debug", "DebugLog", false,
            "Write desk sizes, targets and why a snap didn't happen to the BepInEx log.");
    }
}

internal enum SnapResult
{
    Snapped,
    AlreadyThere,
    NoDesk,
    NoRoom
}

/// <summary>
/// Decides what to do when the player sits down at their own desk. Everything about the
/// desks themselves lives in Desks and Row; this only watches the events and carries them
/// out.
/// </summary>
internal sealed class SnapController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance.
    /// </summary>
    public static SnapController Instance { get; private set; }

    private static Settings S => Plugin.Settings;

    // The sit in progress.
    private PlayerFocusController _me;
    private bool _sitting;
    /// <summary>
    /// The pose at the moment of sitting. TrySnap measures range from here, and toggling off moves
    /// the player back to it.
    /// </summary>
    private Vector3 _sitPosition;
    private Quaternion _sitRotation;
    private bool _snapped;
    private PlayerFocusController _neighbour;
    /// <summary>
    /// Time each other player was first seen at a desk during this sit. It is used to order targets
    /// when preferring the first one out.
    /// </summary>
    private readonly Dictionary<PlayerFocusController, float> _firstSeen = new();

    // How long to keep re-checking the desks after sitting down or snapping.
    private float _joinUntil;
    /// <summary>
    /// End of the window after a move in which Settle keeps checking for desks that landed on ours.
    /// </summary>
    private float _settleUntil;
    /// <summary>
    /// Counts Settle moves against MaxResettles. Only ClearSit resets it, so the cap covers the
    /// whole sit.
    /// </summary>
    private int _resettles;
    private float _nextCheck;
    private const float JoinWaitSeconds = 3f;
    private const float SettleSeconds = 3f;
    private const float CheckEvery = 0.2f;
    private const int MaxResettles = 3;

    private string _notice;
    private float _noticeUntil;
    private readonly TextBox _noticeBox = new("DeskSnap Notice", TextAlignmentOptions.Center);

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        _noticeBox.Destroy();
        if (Instance == this) Instance = null;
    }

    // Called whenever a player is picked as the one who gets to sit.
    public void OnFocusPicked(PlayerFocusController focus)
    {
        var players = NetworkSingleton<TextChannelManager>.I;
        // Ignores picks for any controller other than the TextChannelManager's
        // MainFocusController, and for one that isn't focused.
        if (players == null || focus != players.MainFocusController || !focus.IsFocus) return;

        // A repeat pick for the same sit keeps the first sit pose and the snapped state, so
        // toggling off still returns to the original spot and no second snap happens.
        if (!(_sitting && _me == focus))
        {
            _me = focus;
            _sitting = true;
            _sitPosition = focus.transform.position;
            _sitRotation = focus.transform.rotation;
            _snapped = false;
            _neighbour = null;
            _firstSeen.Clear();
        }

        _joinUntil = 0f;
        _settleUntil = 0f;

        // A sit that has already snapped isn't snapped again here.
        if (!S.Enabled.Value || _snapped || !Game.IsAtOwnDesk(focus)) return;

        var emoteJoin = Game.EmoteSyncJoining();
        var result = TrySnap(preferFirstOut: emoteJoin, out var message);

        // The NoDesk message isn't shown. Outside an emote join nothing more happens; during one,
        // Update retries every 0.2 s for 3 s.
        if (result == SnapResult.NoDesk)
        {
            // A friend may not have arrived yet: watch for a while instead of giving up
            // right away.
            if (emoteJoin)
            {
                _joinUntil = Time.unscaledTime + JoinWaitSeconds;
                _nextCheck = Time.unscaledTime + CheckEvery;
            }
        }
        else if (message != null)
        {
            Notice(message);
        }
    }

    private void Update()
    {
        // OnGUI sets the click flag, and Update consumes it here so the icon toggles in the same
        // place as the key.
        var click = _iconClicked;
        _iconClicked = false;
        if ((Input.GetKeyDown(S.ToggleKey.Value) && !IsTyping()) || click) Toggle();

        if (!_sitting) return;

        // Once the controller is gone or loses focus, the sit is over and all per-sit state is
        // dropped.
        if (_me == null || !_me.IsFocus)
        {
            ClearSit();
            return;
        }

        var now = Time.unscaledTime;
        // Rate-limits checks to one per CheckEvery and skips when both windows have ended. For
        // example, sitting at t=10 with a join wait gives checks at 10.2, 10.4 and so on, up to
        // 13.
        if (now < _nextCheck || (now >= _joinUntil && now >= _settleUntil)) return;
        _nextCheck = now + CheckEvery;

        if (!_snapped && now < _joinUntil)
        {
            if (!S.Enabled.Value || !Game.IsAtOwnDesk(_me))
            {
                _joinUntil = 0f;
                return;
            }

            var result = TrySnap(preferFirstOut: true, out var message);
            // Both Snapped and NoRoom end the join wait; only NoDesk keeps retrying.
            if (result != SnapResult.NoDesk)
            {
                _joinUntil = 0f;
                if (message != null) Notice(message);
            }
        }
        else if (_snapped && now < _settleUntil)
        {
            Settle();
        }
    }

    private void Toggle()
    {
        var on = !S.Enabled.Value;
        S.Enabled.Value = on;
        _joinUntil = 0f;
        _settleUntil = 0f;

        // Moves only happen while this sit is still the focused one.
        var sitting = _sitting && _me != null && _me.IsFocus && Game.IsFreeFocus(_me);

        if (!on)
        {
            if (sitting && _snapped)
            {
                Game.MoveSeated(_me, _sitPosition, _sitRotation);
                _snapped = false;
                _neighbour = null;
                Notice("Desk Snap off. You're back where you sat down.");
            }
            else
            {
                Notice("Desk Snap off");
            }
            return;
        }

        if (sitting && !_snapped && Game.IsAtOwnDesk(_me))
        {
            var result = TrySnap(preferFirstOut: false, out var message);
            // AlreadyThere yields no message, while a NoDesk or NoRoom reason is appended after
            // "Desk Snap on.".
            Notice(result == SnapResult.AlreadyThere || message == null
                ? "Desk Snap on"
                : "Desk Snap on. " + message);
        }
        else
        {
            Notice("Desk Snap on. Sit at your desk near a friend's desk to line up beside it.");
        }
    }

    /// <summary>
    /// Picks a friend's desk within range and lines up beside it: the nearest one, or, when
    /// preferring the first out, the one first seen, nearest breaking ties.
    /// </summary>
    private SnapResult TrySnap(bool preferFirstOut, out string message)
    {
        message = null;
        var now = Time.unscaledTime;
        var seats = Desks.OthersAtDesks(_me);

        // Every seat gets an entry before sorting, so the lookup in the ordering below can't miss.
        // Seats first seen in the same call share one time.
        foreach (var seat in seats)
            if (!_firstSeen.ContainsKey(seat.Player)) _firstSeen[seat.Player] = now;

        var range = S.Range.Value;
        var from = _sitPosition;

        // Keeps desks within Range on the flat and less than 2 m apart in height. With Range 3, a
        // desk 2.5 m away and 1 m higher qualifies.
        var candidates = seats
            .Where(s =>
            {
                var offset = s.Position - from;
                var flat = new Vector2(offset.x, offset.z).magnitude;
                return flat <= range && Mathf.Abs(s.Position.y - from.y) < 2f;
            })
            .ToList();

        if (candidates.Count == 0)
        {
            message = $"No other desk within {range:0.#} m";
            if (S.DebugLog.Value)
                Plugin.Log.LogInfo($"No desk to snap to ({seats.Count} other desks out, none within {range:0.#} m).");
            return SnapResult.NoDesk;
        }

        // Ties in first-seen time, such as desks found in the same call, fall back to flat
        // distance.
        var target = preferFirstOut
            ? candidates
                .OrderBy(s => _firstSeen[s.Player])
                .ThenBy(s =>
                {
                    var o = s.Position - from;
                    return new Vector2(o.x, o.z).magnitude;
                })
                .First()
            : candidates
                .OrderBy(s =>
                {
                    var o = s.Position - from;
                    return new Vector2(o.x, o.z).magnitude;
                })
                .First();

        var mine = Desks.Measure(_me);
        var right = target.Facing * Vector3.right;
        // Side is 1 when the sit spot lies on the target's right. For a target facing +z, right is
        // +x, so sitting at x +1 from it gives 1. TryPlace tries that side first, then the other.
        var side = Vector3.Dot(from - target.Position, right) >= 0f ? 1 : -1;

        if (!Row.TryPlace(target, side, mine, seats, S.Gap.Value, out var place, out var why))
        {
            message = $"No room next to {PlayerNames.ForText(target.Name)}'s desk: {why}";
            Plugin.Log.LogInfo($"No room next to {target.Name}'s desk: {why}.");
            return SnapResult.NoRoom;
        }

        return MoveTo(place, out message);
    }

    private SnapResult MoveTo(Placement place, out string message)
    {
        var t = _me.transform;
        _neighbour = place.Neighbour.Player;

        // The thresholds are 2 cm (0.0004 squared) and 1 degree. Within them no move happens and
        // no settle window opens.
        if ((t.position - place.Position).sqrMagnitude < 0.0004f
            && Quaternion.Angle(t.rotation, place.Facing) < 1f)
        {
            _snapped = true;
            message = null;
            return SnapResult.AlreadyThere;
        }

        var moved = Vector3.Distance(t.position, place.Position);
        Game.MoveSeated(_me, place.Position, place.Facing);
        _snapped = true;
        // Each move opens a fresh 3 s settle window, so a move made by Settle can be checked
        // again.
        _settleUntil = Time.unscaledTime + SettleSeconds;
        _nextCheck = Time.unscaledTime + CheckEvery;

        var name = place.Neighbour.Name;
        message = $"Snapped next to {PlayerNames.ForText(name)}'s desk. " +
                  $"Press {S.ToggleKey.Value} to turn snapping off.";
        Plugin.Log.LogInfo($"Snapped next to {name}'s desk (moved {moved:0.00} m).");
        return SnapResult.Snapped;
    }

    /// <summary>
    /// Two players can snap at the same time and land in the same spot. If another desk ends
    /// up inside ours, the one with the higher id moves along the row, at most MaxResettles
    /// times.
    /// </summary>
    private void Settle()
    {
        var t = _me.transform;
        var mine = Desks.Measure(_me);
        var seats = Desks.OthersAtDesks(_me);

        // The desk being joined is excluded, because sitting beside it counts as contact, not
        // overlap.
        var overlapping = seats.FirstOrDefault(s => s.Player != _neighbour && Row.Overlaps(t.position, Desks.FacingOf(t), mine, s));
        var neighbour = seats.FirstOrDefault(s => s.Player == _neighbour);

        // Without the joined desk there is nothing to walk the row from.
        if (overlapping == null || neighbour == null) return;
        // Deterministic, so two players don't both go and move: whoever has the higher id
        // moves, and the other one stays where they are.
        if (Game.IdOf(_me) <= Game.IdOf(overlapping.Player)) return;
        if (_resettles >= MaxResettles) return;
        _resettles++;

        Plugin.Log.LogInfo($"{overlapping.Name} snapped into the same spot, so moving along the row.");

        // Side relative to the joined desk's right, found the same way as in TrySnap.
        var side = Vector3.Dot(t.position - neighbour.Position, neighbour.Facing * Vector3.right) >= 0f ? 1 : -1;
        if (Row.TryPlace(neighbour, side, mine, seats, S.Gap.Value, out var place, out var why))
        {
            MoveTo(place, out var message);
            if (message != null) Notice(message);
        }
        else
        {
            Plugin.Log.LogInfo($"Couldn't move along: {why}.");
        }
    }

    private void ClearSit()
    {
        _sitting = false;
        _snapped = false;
        _neighbour = null;
        _joinUntil = 0f;
        _settleUntil = 0f;
        _resettles = 0;
        _firstSeen.Clear();
    }

    private static bool IsTyping()
    {
        var t = MonoSingleton<TaskManager>.I;
        return t != null && t.IsWriting;
    }

    #region Notices and the icon

    /// <summary>
    /// Only stores the text for 3 s. OnGUI draws it centred 140 px from the top unless the panels
    /// are hidden.
    /// </summary>
    private void Notice(string text)
    {
        if (!S.ShowNotices.Value) return;
        _notice = text;
        _noticeUntil = Time.unscaledTime + 3f;
    }

    private void LateUpdate()
    {
        _noticeBox.LateUpdate();
    }

    private bool _iconClicked;

    private void OnGUI()
    {
        if (S.ShowIcon.Value && IconBar.Draw("DeskSnap", 40, Icon.Pixels,
            S.Enabled.Value ? IconBar.State.On : IconBar.State.Off, "Desk Snap",
            S.ToggleKey.Value, null) == IconBar.Click.Left)
        {
            _iconClicked = true;
        }

        if (_notice == null || Time.unscaledTime >= _noticeUntil || PanelStack.Hidden) return;

        var size = _noticeBox.Measure(_notice);
        _noticeBox.Draw(new Rect((PanelStack.Width - size.x) / 2f, 140f, size.x, size.y), _notice);
    }

    #endregion
}
