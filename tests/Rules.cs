/*
 * Calls the row and desk rules directly, without sitting anyone. Row.TryPlace takes a target seat,
 * a side of -1 or 1, the desk span, every seat in play and a gap, and gives a place with its
 * neighbour or the reason it failed. Desks.Measure and Desks.IsAtFreeDesk are given spawned
 * players. Every seat here lies on the x axis facing +z, so each place is 0.7 + 0.03 + 0.7 = 1.43
 * from its neighbour.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace DeskSnap.Tests
{
    // The rules the jobs rest on: where a desk goes in a row, who is at a desk and how big it is,
    // which friend is picked and who moves on.
    public class Rules : Scene
    {
        /// <summary>
        /// The usual desk, the same span that Measure reports for an untouched spawned desk.
        /// </summary>
        private static readonly Span Desk = new() { Left = -0.7f, Right = 0.7f, Back = 0.2f, Front = 0.9f };

        private static Seat SeatAt(float x) => new() { Position = new Vector3(x, 0, 0), Facing = Quaternion.identity, Span = Desk };

        [Fact]
        public void ARowIsTriedOnTheSideSatOnFirstWalkedToItsFreeEndAndFullAtEightSeats()
        {
            var target = SeatAt(0);
            var seats = new List<Seat> { target };
            Assert.True(Row.TryPlace(target, -1, Desk, seats, 0.03f, out var place, out _));
            Assert.Equal(-1.43f, place.Position.x, 2);

            // Seven desks to the right fill 1.43 to 10.01, so side 1 walks to the free end at
            // 11.44, beside the last of them.
            for (var i = 1; i <= 7; i++) seats.Add(SeatAt(1.43f * i));
            Assert.True(Row.TryPlace(target, 1, Desk, seats, 0.03f, out place, out _));
            Assert.Equal(11.44f, place.Position.x, 2);
            Assert.Same(seats[7], place.Neighbour);

            seats.Add(SeatAt(11.44f));
            // With an eighth desk at 11.44, the right side is full, so the place falls back to the
            // left at -1.43.
            Assert.True(Row.TryPlace(target, 1, Desk, seats, 0.03f, out place, out _));
            Assert.Equal(-1.43f, place.Position.x, 2);
            // Once this low box raises the ground at -1.43, both sides fail, and each call reports
            // the reason for its own first side.
            Host.Box(new Vector3(-1.43f, 0.3f, 0), new Vector3(1, 0.4f, 1));
            Assert.False(Row.TryPlace(target, 1, Desk, seats, 0.03f, out _, out var why));
            Assert.Equal("the row is full", why);
            Assert.False(Row.TryPlace(target, -1, Desk, seats, 0.03f, out _, out why));
            Assert.Equal("the ground is higher there", why);
        }

        [Fact]
        public void PetsDontBlockASpotButSomethingInItsFootprintOrBetweenTheDesksDoes()
        {
            var target = SeatAt(0);
            var seats = new List<Seat> { target };
            // A pet is not counted as in the way, even inside the right spot.
            Host.Box(new Vector3(1.43f, 0.6f, 0.55f), new Vector3(0.3f, 0.3f, 0.3f), pet: true);
            Assert.True(Row.TryPlace(target, 1, Desk, seats, 0.03f, out var place, out _));
            Assert.Equal(1.43f, place.Position.x, 2);

            // The first box is inside the right spot's footprint and the second is between Ana's
            // left edge and the left spot, so both sides are blocked.
            Host.Box(new Vector3(1.9f, 0.6f, 0.55f), new Vector3(0.2f, 0.2f, 0.2f));
            Host.Box(new Vector3(-0.7f, 0.9f, 0), new Vector3(0.1f, 0.1f, 0.1f));
            Assert.False(Row.TryPlace(target, 1, Desk, seats, 0.03f, out _, out var why));
            Assert.Equal("something's in the way", why);
        }

        [Fact]
        public void ADeskIsItsShownPartsSeenFromItsSitterOrTheUsualSize()
        {
            // Ana faces 90 degrees, yet the span comes out as if she faced 0, because it is taken
            // from her seat's point of view.
            var ana = Host.Spawn("Ana", 3, 4, 90, 2);
            Assert.Equal("left -0.70, right 0.70, back 0.20, front 0.90", Desks.Measure(ana).ToString());
            var parts = ana.gameObject.GetComponentsInChildren<MeshRenderer>(true);
            parts[0].gameObject.SetActive(false);
            Assert.Equal("left -0.68, right 0.68, back 0.25, front 0.85", Desks.Measure(ana).ToString());
            // Once part 2's renderer is disabled, the measure falls back to the usual size, as the
            // debug log reports.
            parts[2].enabled = false;
            S.DebugLog.Value = true;
            Assert.Equal("left -0.60, right 0.60, back -0.50, front 0.80", Desks.Measure(ana).ToString());
            Assert.Contains("Couldn't measure Ana's desk, so using the usual size.", Log.ToString());
        }

        [Fact]
        public void AtADeskIsDecidedByTheSeatSpotThenTheAnimationListsThenTheDesk()
        {
            var ana = Friend("Ana", 0, 0);
            var bo = Host.Spawn("Bo", 3, 0, 0, 3);
            Assert.True(Desks.IsAtFreeDesk(ana));
            Assert.False(Desks.IsAtFreeDesk(bo));
            Host.Areas.NetworkTransforms.Add(ana.GetComponent<PurrNet.NetworkTransform>());
            Host.Areas.AreaIndexes.Add(-1);
            Assert.True(Desks.IsAtFreeDesk(ana));
            Host.Areas.AreaIndexes[0] = 2;
            Assert.False(Desks.IsAtFreeDesk(ana));
            Host.Areas.AreaIndexes[0] = -1;

            // State 5 is listed as a desk, 6 as not a desk, and 7 as both.
            foreach (var (state, desk) in new[] { (5, true), (6, false), (7, true), (7, false) })
            {
                Game.LandAnims(ScriptableSingleton<GameSettings>.I).Add(state);
                Game.LandIsDesk(ScriptableSingleton<GameSettings>.I).Add(desk);
            }
            Host.Run(5.1f);
            void Anim(PlayerFocusController p, int state) => p.GetComponent<Animator>().SetInteger(Game.AnimStateParam, state);
            Anim(bo, 5);
            Assert.True(Desks.IsAtFreeDesk(bo));
            Anim(ana, 6);
            Assert.False(Desks.IsAtFreeDesk(ana));
            // With state 7 listed both ways, the lists settle nothing and it comes down to the
            // desk: Ana sat at hers, Bo did not.
            Anim(ana, 7);
            Anim(bo, 7);
            Assert.True(Desks.IsAtFreeDesk(ana));
            Assert.False(Desks.IsAtFreeDesk(bo));
        }

        [Fact]
        public void TheNearestDeskWithinRangeOnTheSameFloorIsPicked()
        {
            Friend("Ana", 0, 0);
            Friend("Bo", 4, 0);
            // Cy is nearest but raised to y 2, on another floor, so he never counts.
            Friend("Cy", 2.5f, -0.5f).transform.position = new Vector3(2.5f, 2, -0.5f);
            var me = Me(2.5f, -1.5f);
            // At range 2, neither Ana at √(2.5² + 1.5²) ≈ 2.92 m nor Bo at √(1.5² + 1.5²) ≈ 2.12 m
            // is close enough. At range 3 both are, and the nearer Bo wins: his left spot is 4 −
            // 1.43 = 2.57.
            S.Range.Value = 2;
            Host.Sit("You");
            Host.Run(0.1f);
            AssertAt(me, 2.5f, -1.5f);
            Assert.Null(Notice);

            Host.Stand("You");
            S.Range.Value = 3;
            Host.Sit("You");
            AssertAt(me, 2.57f, 0);
            Host.Stand("You");
            // After the earlier notice runs out, sitting again where the player already stands
            // beside Bo neither moves them nor shows a notice.
            Host.Run(3.1f);
            Host.Sit("You");
            Host.Run(0.1f);
            AssertAt(me, 2.57f, 0);
            Assert.Null(Notice);
        }

        [Fact]
        public void TheLowerIdStaysWhenAnotherSnapsIntoTheSameSpot()
        {
            Friend("Ana", 0, 0);
            var me = Me(1, -1, id: 1);
            Host.Sit("You");
            Friend("Bo", 1.43f, 0, id: 3);
            Host.Run(0.5f);
            AssertAt(me, 1.43f, 0);
        }
    }
}
