/*
 * Exercises the navigator a troll gets once it carries an attached platform. Each test spawns a
 * troll through GameHost, attaches a platform box through TrollPiecesContainer, places walls or
 * trees, and drives BaseAI.MoveTo frame by frame toward a fixed goal with Walk. Whether a route is
 * active lives in the troll's ZDO under TrollWalkConstants.HashActive. A kinematic rigidbody keeps
 * the troll in place. Assertions read the navigator's FootprintRadius, IsBreaking and rotation
 * checks, the health of blockers, the troll's heading, and the messages the Player has shown.
 */
using System;
using System.Collections.Generic;
using TrollBuildingMod;
using UnityEngine;
using Xunit;
using static TrollTamerMod.Tests.GameHost;

namespace TrollTamerMod.Tests
{
    public class NavigationTests
    {
        /// <summary>
        /// Expected text of the stall message, compared exactly against the player's shown
        /// messages.
        /// </summary>
        private const string Stuck = "The troll cannot squeeze through with its platform";
        /// <summary>
        /// Every Walk heads here: 12 units straight along +z from the origin where PlatformTroll
        /// spawns, so a straight walk never needs to turn.
        /// </summary>
        private static readonly Vector3 Goal = new Vector3(0f, 0f, 12f);
        private readonly Player m_player;

        /// <summary>
        /// Each test gets a fresh host through Start and its own Player, whose m_shownMessages the
        /// message assertions read.
        /// </summary>
        public NavigationTests()
        {
            Start();
            m_player = new GameObject("Player").AddComponent<Player>();
        }

        /// <summary>
        /// Builds the standard test troll at the origin with one platform piece 4 wide, 0.5 high
        /// and `length` long, centred 2.5 above it. routeActive sets the route flag in the ZDO, and
        /// held makes the rigidbody kinematic, so physics forces don't move it.
        /// </summary>
        private static BaseAI PlatformTroll(bool routeActive, bool held = false, float length = 4f)
        {
            BaseAI troll = Spawn("Troll", Vector3.zero);
            var container = troll.gameObject.AddComponent<TrollPiecesContainer>();
            container.AttachPiece(Box("Platform", new Vector3(0f, 2.5f, 0f), new Vector3(4f, 0.5f, length)).AddComponent<ZNetView>());
            troll.GetComponent<ZNetView>().GetZDO().Set(TrollWalkConstants.HashActive, routeActive);
            troll.GetComponent<Rigidbody>().isKinematic = held;
            return troll;
        }

        // Rooted at its base, its collider standing on it, as trees are.
        private static T Tree<T>(Vector3 basePos, float width, string name = "Tree") where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = basePos;
            var col = go.AddComponent<BoxCollider>();
            // Width runs along x, across the path of a troll walking along +z; height 6 and depth
            // 1 stay fixed.
            col.size = new Vector3(width, 6f, 1f);
            col.center = new Vector3(0f, 3f, 0f);
            // T chooses the blocker kind; Transform is passed when the caller adds the kind
            // afterwards.
            return go.AddComponent<T>();
        }

        private static TrollPlatformNavigator Nav(BaseAI troll) => troll.GetComponent<TrollPiecesContainer>().Navigator;

        /// <summary>
        /// Calls MoveTo once per frame for the given time until it first returns true, then stops
        /// calling it but keeps running everyFrame until the time is up. Returns whether the troll
        /// arrived.
        /// </summary>
        private static bool Walk(BaseAI troll, float seconds, Action everyFrame = null)
        {
            bool arrived = false;
            Run(seconds, () =>
            {
                if (!arrived) arrived = troll.MoveTo(Dt, Goal, 1f, false);
                everyFrame?.Invoke();
            });
            return arrived;
        }

        [Fact]
        public void Open_way_is_kept_straight()
        {
            BaseAI troll = PlatformTroll(false);
            float drift = 0f;
            // drift records the largest sideways offset |x| seen on any frame of the walk.
            Assert.True(Walk(troll, 10f, () => drift = Math.Max(drift, Math.Abs(troll.transform.position.x))));
            Assert.True(drift < 0.05f);
        }

        [Theory]
        [InlineData(4f)]
        [InlineData(10f)]
        public void Wall_ahead_is_steered_around_to_the_goal(float platformLength)
        {
            BaseAI troll = PlatformTroll(false, length: platformLength);
            // The platform's front starts 3.5 units short of the wall, however long it is.
            troll.transform.position = new Vector3(0f, 0f, 2f - platformLength / 2f);
            // The wall is 6 wide (x from -3 to 3). The route is inactive, so the troll has to
            // steer round it rather than chop. The empty message list then shows it never stalled.
            Box("Wall", new Vector3(0f, 2f, 6f), new Vector3(6f, 4f, 1f));
            Assert.True(Walk(troll, 20f));
            Assert.Empty(m_player.m_shownMessages);
        }

        [Fact]
        public void Footprint_grows_with_a_wider_platform()
        {
            BaseAI troll = PlatformTroll(false);
            float before = Nav(troll).FootprintRadius;
            var wide = Box("Wing", new Vector3(0f, 2.5f, 0f), new Vector3(8f, 0.5f, 2f)).AddComponent<ZNetView>();
            troll.GetComponent<TrollPiecesContainer>().AttachPiece(wide);
            // A 4 by 4 platform has half-extents 2 and 2, so the radius is sqrt(4+4)+0.15. Adding
            // the 8 by 2 wing widens the half-extents to 4 and 2, giving sqrt(16+4)+0.15.
            Assert.Equal(Mathf.Sqrt(8f) + 0.15f, before, 3);
            Assert.Equal(Mathf.Sqrt(20f) + 0.15f, Nav(troll).FootprintRadius, 3);
        }

        [Fact]
        public void Stalled_troll_says_it_cannot_squeeze_through_at_most_every_15_seconds()
        {
            BaseAI troll = PlatformTroll(false);
            // A wall ahead and two side walls (z from -2 to 4, inner faces at x = ±4) close a
            // pocket that is open only behind the troll.
            Box("Wall", new Vector3(0f, 2f, 4f), new Vector3(12f, 4f, 1f));
            Box("Left", new Vector3(-4.5f, 2f, 1f), new Vector3(1f, 4f, 6f));
            Box("Right", new Vector3(4.5f, 2f, 1f), new Vector3(1f, 4f, 6f));
            Walk(troll, 5f);
            Assert.Empty(m_player.m_shownMessages);
            // The second Walk carries on the same stall for 15 more seconds. Exactly one message
            // is expected across both walks.
            Walk(troll, 15f);
            Assert.Equal(new[] { Stuck }, m_player.m_shownMessages);
        }

        [Theory]
        [InlineData(typeof(TreeBase))]
        [InlineData(typeof(TreeLog))]
        [InlineData(typeof(Destructible))]
        public void Blocker_on_an_active_route_is_chopped_down_then_the_troll_goes_on(Type kind)
        {
            BaseAI troll = PlatformTroll(true);
            // The cast holds for each of the three kinds. The tree stands at z = 4.5 and is 10
            // wide, so it blocks the straight path.
            var tree = (HealthObject)Tree<Transform>(new Vector3(0f, 0f, 4.5f), 10f).gameObject.AddComponent(kind);
            tree.m_health = 1000f;
            var hits = new List<float>();
            float health = tree.m_health, maxTurn = 0f;
            bool swung = false;
            bool arrived = Walk(troll, 25f, () =>
            {
                swung |= troll.GetComponent<Character>().InAttack();
                // A destroyed Unity object tests false, so hits stop being recorded once the tree
                // is gone. Each health drop logs the time it happened.
                if (tree && tree.m_health < health) { hits.Add(Time.time); health = tree.m_health; }
                // While chopping, the heading may stray less than 5 degrees from straight ahead
                // (+z).
                if (Nav(troll).IsBreaking) maxTurn = Math.Max(maxTurn, Mathf.Abs(Mathf.DeltaAngle(0f, Heading(troll))));
            });
            Assert.False(tree);
            Assert.True(swung);
            Assert.True(arrived);
            Assert.True(maxTurn < 5f);
            // Three hits bring down 1000 health, and the first two land 1.14 to 1.18 seconds
            // apart.
            Assert.Equal(3, hits.Count);
            Assert.InRange(hits[1] - hits[0], 1.14f, 1.18f);
            Assert.Contains("The troll is clearing the way", m_player.m_shownMessages);
        }

        [Theory]
        [InlineData("no route")]
        [InlineData("combat target")]
        [InlineData("piece")]
        [InlineData("own piece")]
        [InlineData("creature")]
        [InlineData("mine rock")]
        [InlineData("dungeon")]
        public void What_is_not_the_troll_to_chop_is_left_standing(string what)
        {
            // Only the "no route" case leaves the route inactive. Every other case spoils one
            // thing that chopping needs, and the blocker must keep its full health.
            BaseAI troll = PlatformTroll(what != "no route");
            HealthObject tree = what == "mine rock"
                ? Tree<MineRock>(new Vector3(0f, 0f, 4f), 10f)
                : Tree<TreeBase>(new Vector3(0f, 0f, 4f), 10f, what == "dungeon" ? "Crypt_entrance" : "Tree");
            if (what == "combat target") troll.SetTargetCreature(Spawn("Wolf", new Vector3(20f, 0f, 0f)).GetComponent<Character>());
            if (what == "piece") tree.gameObject.AddComponent<Piece>();
            if (what == "own piece") tree.gameObject.AddComponent<TrollPieceTag>();
            if (what == "creature") tree.gameObject.AddComponent<Character>();
            float health = tree.m_health;
            Walk(troll, 5f);
            Assert.False(Nav(troll).IsBreaking);
            Assert.Equal(health, tree.m_health);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Combat_target_or_ended_route_stops_the_chopping(bool combat)
        {
            BaseAI troll = PlatformTroll(true);
            // The health is set high enough that the tree stands through the whole test, so
            // chopping would go on if nothing stopped it.
            Tree<TreeBase>(new Vector3(0f, 0f, 4f), 10f).m_health = 1e6f;
            Walk(troll, 1f);
            Assert.True(Nav(troll).IsBreaking);
            if (combat) troll.SetTargetCreature(Spawn("Wolf", new Vector3(20f, 0f, 0f)).GetComponent<Character>());
            else troll.GetComponent<ZNetView>().GetZDO().Set(TrollWalkConstants.HashActive, false);
            // One frame after the combat target is set or the route flag is cleared, the chopping
            // must already have stopped.
            Walk(troll, Dt);
            Assert.False(Nav(troll).IsBreaking);
        }

        [Fact]
        public void Tree_out_of_reach_is_given_up_after_25_s_and_skipped_for_30_s()
        {
            // The held troll can't close in on the tree at z = 5. Breaking is still on at 24.5 s
            // and off by 25.5 s. No retry comes through 53.5 s, and it starts again by 56.5 s.
            // Health stays at 100, so no hit ever lands.
            BaseAI troll = PlatformTroll(true, held: true);
            TreeBase tree = Tree<TreeBase>(new Vector3(0f, 0f, 5f), 10f);
            Walk(troll, 24.5f);
            Assert.True(Nav(troll).IsBreaking);
            Walk(troll, 1f);
            bool retried = false;
            Walk(troll, 28f, () => retried |= Nav(troll).IsBreaking);
            Assert.False(retried);
            Walk(troll, 3f);
            Assert.True(Nav(troll).IsBreaking);
            Assert.Equal(100f, tree.m_health);
        }

        [Fact]
        public void Troll_pressed_against_a_tree_starts_chopping_it()
        {
            BaseAI troll = PlatformTroll(true, held: true);
            // The tree spans x from 2.27 to 3.27, just beside the platform's edge at x = 2 and
            // inside the radius sqrt(8)+0.15 ≈ 2.98. Chopping must start between 0.8 and 1.3
            // seconds in, and land a hit within that time.
            TreeBase tree = Tree<TreeBase>(new Vector3(2.77f, 0f, 0f), 1f);
            Walk(troll, 0.8f);
            Assert.False(Nav(troll).IsBreaking);
            Walk(troll, 0.5f);
            Assert.True(tree.m_health < 100f);
        }

        [Fact]
        public void Turn_that_would_swing_the_platform_into_a_wall_is_not_taken()
        {
            BaseAI troll = PlatformTroll(false);
            var step = Quaternion.Euler(0f, 10f, 0f);
            Assert.False(Nav(troll).RotationStepBlocked(Vector3.zero, step));
            // The wall's near face is at x = 2.3. A platform corner lies sqrt(8) ≈ 2.83 from the
            // centre, so a 10 degree turn would swing it into the wall.
            Box("Wall", new Vector3(2.8f, 2f, 0f), new Vector3(1f, 4f, 8f));
            Assert.True(Nav(troll).HasNearbyForeign());
            Assert.True(Nav(troll).RotationStepBlocked(Vector3.zero, step));
            troll.MoveTo(Dt, new Vector3(20f, 0f, 0f), 1f, false);
            // The goal lies 90 degrees to the right, yet after a second of trying the heading must
            // still read 0 to one decimal.
            Run(1f, () => troll.MoveTo(Dt, new Vector3(20f, 0f, 0f), 1f, false));
            Assert.Equal(0f, Mathf.DeltaAngle(0f, Heading(troll)), 1);
        }
    }
}
