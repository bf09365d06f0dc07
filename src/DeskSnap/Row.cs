using System.Collections.Generic;
using UnityEngine;

namespace DeskSnap;

/// <summary>
/// Turns a friend's desk into where yours should go: sideways from their seat, or further
/// along a longer row.
/// </summary>
internal static class Row
{
    // How far two desks can cover each other sideways before we call it an overlap.
    private const float OverlapTolerance = 0.05f;

    // How many seats along a row we walk before giving up.
    private const int MaxChain = 8;

    private static int _mask;

    // Every layer except players, water, trigger areas and desk renderers.
    private static int Mask => _mask == 0
        ? _mask = ~LayerMask.GetMask(
            "Ignore Raycast", "Player", "Water", "Area", "AreaTrigger",
            "Customization", "IsGroundedChecker", "DeskRender")
        : _mask;

    #region Placing

    /// <summary>How far above the spot the check for higher ground starts.</summary>
    private const float MaxSink = 0.15f;

    public static bool TryPlace(Seat target, int side, Span mine, List<Seat> seats, float gap,
        out Placement placement, out string why)
    {
        why = null;

        // The side we are already on is tried first; the reason from that first failure is the one
        // reported.
        foreach (var s in new[] { side, -side })
        {
            if (TryPlaceOnSide(target, s, mine, seats, gap, out placement, out var attempt))
                return true;

            why ??= attempt;
        }

        placement = default;
        return false;
    }

    private static bool TryPlaceOnSide(Seat target, int side, Span mine, List<Seat> seats, float gap,
        out Placement placement, out string why)
    {
        placement = default;

        var facing = target.Facing;
        var right = facing * Vector3.right;
        var passed = new HashSet<Seat> { target };
        var from = target;

        // Walk along the row past spots that are already taken.
        for (var i = 0; i < MaxChain; i++)
        {
            // Span values are offsets from each seat's pivot across the row. For example, a
            // neighbour right edge of 0.6, a gap of 0.03 and our left edge of -0.5 put our pivot
            // 1.13 m to the right of theirs.
            var offset = side > 0
                ? from.Span.Right + gap - mine.Left
                : from.Span.Left - gap - mine.Right;
            var spot = from.Position + right * offset;

            // A taken spot makes the walk continue from that occupant, so a longer row is extended
            // at its free end; passed stops the walk from going back over a seat.
            var behind = OccupantAt(spot, facing, mine, seats, passed);
            if (behind != null)
            {
                passed.Add(behind);
                from = behind;
                continue;
            }

            if (!Fits(spot, facing, from, mine, out var ground, out why))
                return false;

            placement = new Placement { Position = ground, Facing = facing, Neighbour = from };
            return true;
        }

        // MaxChain occupied spots in a row, and no free one, ends the walk.
        why = "the row is full";
        return false;
    }

    #endregion

    #region Overlap

    /// <summary>True when a desk at `spot` covers another desk sideways by more than the tolerance.</summary>
    public static bool Overlaps(Vector3 spot, Quaternion facing, Span mine, Seat other)
        => OverlapWith(spot, facing, mine, other, out _) > OverlapTolerance;

    /// <summary>
    /// How far two desks cover each other sideways, in `spot`'s local frame; 0 when they are
    /// more than a metre apart front to back or in height.
    /// </summary>
    private static float OverlapWith(Vector3 spot, Quaternion facing, Span mine, Seat other, out float across)
    {
        var delta = other.Position - spot;
        across = Vector3.Dot(delta, facing * Vector3.right);
        var along = Vector3.Dot(delta, facing * Vector3.forward);

        // Desks more than a metre apart front to back or in height are in another row and never
        // overlap.
        if (Mathf.Abs(along) > 1f || Mathf.Abs(delta.y) > 1f) return 0f;

        // Interval intersection across the row; a negative result is a gap between the desks.
        return Mathf.Min(mine.Right, across + other.Span.Right)
               - Mathf.Max(mine.Left, across + other.Span.Left);
    }

    /// <summary>The seat not yet passed that a desk at `spot` would overlap, nearest across first.</summary>
    private static Seat OccupantAt(Vector3 spot, Quaternion facing, Span mine, List<Seat> seats,
        HashSet<Seat> passed)
    {
        Seat best = null;
        var bestReach = float.MaxValue;

        foreach (var s in seats)
        {
            if (passed.Contains(s)) continue;
            if (OverlapWith(spot, facing, mine, s, out var across) <= OverlapTolerance) continue;

            if (Mathf.Abs(across) < bestReach)
            {
                best = s;
                bestReach = Mathf.Abs(across);
            }
        }

        return best;
    }

    #endregion

    #region Does it fit

    /// <summary>
    /// True when a desk can sit at `spot` (its seat pivot's x and z): no higher ground there,
    /// nothing in the way between it and the desk it joins, and nothing in its footprint.
    /// </summary>
    private static bool Fits(Vector3 spot, Quaternion facing, Seat neighbour, Span mine,
        out Vector3 placed, out string why)
    {
        // The height comes from the desk it joins, so the new desk sits on the same floor level.
        placed = new Vector3(spot.x, neighbour.Position.y, spot.z);

        // Must be on the same floor as the desk it's joining.
        if (Ground(placed + Vector3.up * MaxSink, up: 0.45f, down: 0f, out _))
        {
            why = "the ground is higher there";
            return false;
        }

        // Between the two.
        var from = neighbour.Position + Vector3.up * 0.9f; // just above the two desks
        var to = placed + Vector3.up * 0.9f;
        if (Blocked(from, to))
        {
            why = "something's in the way";
            return false;
        }

        // And nothing in this desk's footprint.
        var center = placed + facing * new Vector3((mine.Left + mine.Right) / 2f, 0.65f, (mine.Back + mine.Front) / 2f);
        // The box is shrunk by the overlap tolerance on each side but never below it, so touching
        // a neighbour's edge or the floor does not count as blocked.
        var half = new Vector3(
            Mathf.Max(OverlapTolerance, mine.Width / 2f - OverlapTolerance),
            0.35f,
            Mathf.Max(OverlapTolerance, (mine.Front - mine.Back) / 2f - OverlapTolerance));
        foreach (var hit in Physics.OverlapBox(center, half, facing, Mask, QueryTriggerInteraction.Ignore))
        {
            if (IsIgnored(hit)) continue;
            if (Plugin.Settings.DebugLog.Value)
                Plugin.Log.LogInfo($"No room for the desk: {hit.name} is there.");
            why = "something's in the way";
            return false;
        }

        why = null;
        return true;
    }

    #endregion

    #region Raycasting

    /// <summary>The nearest hit casting down from `up` above `at` to `down` below it.</summary>
    private static bool Ground(Vector3 at, float up, float down, out float y)
    {
        y = 0f;
        var nearest = float.MaxValue;

        foreach (var hit in Physics.RaycastAll(at + Vector3.up * up, Vector3.down, up + down, Mask,
                     QueryTriggerInteraction.Ignore))
        {
            // RaycastAll returns hits in no set order, so the nearest one is tracked by hand.
            if (hit.distance >= nearest || IsIgnored(hit.collider)) continue;
            nearest = hit.distance;
            y = hit.point.y;
        }

        return nearest < float.MaxValue;
    }

    /// <summary>Something anywhere along the line between the two points.</summary>
    private static bool Blocked(Vector3 from, Vector3 to)
    {
        var delta = to - from;
        foreach (var hit in Physics.RaycastAll(from, delta.normalized, delta.magnitude, Mask,
                     QueryTriggerInteraction.Ignore))
        {
            if (IsIgnored(hit.collider)) continue;
            if (Plugin.Settings.DebugLog.Value)
                Plugin.Log.LogInfo($"Between the desks: {hit.collider.name}.");
            return true;
        }

        return false;
    }

    // Players and pets move around, so they never count as being in the way.
    private static bool IsIgnored(Collider collider)
        => collider.GetComponentInParent<PlayerController>() != null
           || collider.GetComponentInParent<PetController>() != null;

    #endregion
}

internal struct Placement
{
    public Vector3 Position;
    public Quaternion Facing;
    public Seat Neighbour;
}
