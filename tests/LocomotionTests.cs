/*
 * Checks the troll locomotion the plugin adds. Trolls are set up at AI awake while wolves keep
 * their defaults. A walking troll turns gradually yet arrives, while wolves and flying trolls keep
 * the plain MoveTo. Frozen trolls stay put, and idle tamed trolls are braked except in a list of
 * states. The troll pathfinding agent is resized.
 */
using System.Linq;
using TrollBuildingMod;
using UnityEngine;
using Xunit;
using static TrollTamerMod.Tests.GameHost;

namespace TrollTamerMod.Tests
{
    public class LocomotionTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins from Start's cleared
        /// world.
        /// </summary>
        public LocomotionTests() => Start();

        private static Character Chr(BaseAI ai) => ai.GetComponent<Character>();

        [Fact]
        public void Plugin_sets_up_trolls_at_AI_awake_and_leaves_other_creatures_alone()
        {
            // A lower-case clone name must be set up as well as the plain one.
            foreach (string name in new[] { "Troll", "troll(Clone)" })
            {
                BaseAI troll = Spawn(name, Vector3.zero);
                Assert.NotNull(troll.GetComponent<TrollLocomotion>());
                Assert.Equal(60f, troll.m_moveMinAngle);
                Assert.True(Chr(troll).m_iceShoes);
            }
            BaseAI wolf = Spawn("Wolf", Vector3.zero);
            Assert.Null(wolf.GetComponent<TrollLocomotion>());
            // 10 is BaseAI's field default, so the plugin left the wolf untouched.
            Assert.Equal(10f, wolf.m_moveMinAngle);
            Assert.False(Chr(wolf).m_iceShoes);
        }

        [Fact]
        public void Troll_turns_while_it_walks_and_reports_arrival()
        {
            BaseAI troll = Spawn("Troll", Vector3.zero);
            var goal = new Vector3(10f, 0f, 5f);
            Run(0.3f, () => troll.MoveTo(Dt, goal, 1f, false));
            // Part way round the turn to the goal's bearing (63 deg), and walking along the heading
            // rather than straight at the goal.
            Assert.InRange(Heading(troll), 10f, 50f);
            // On the straight line to (10, 5), x would be twice z; x < z means the path so far
            // bends from the initial +z heading.
            Assert.True(troll.transform.position.x < troll.transform.position.z);

            bool arrived = false;
            // |= keeps arrival once it is reported during the 750 steps.
            Run(15f, () => arrived |= troll.MoveTo(Dt, goal, 1f, false));
            Assert.True(arrived);
            Assert.True(Utils.DistanceXZ(troll.transform.position, goal) <= 1.2f);
        }

        [Fact]
        public void Wolf_and_flying_troll_keep_the_game_MoveTo()
        {
            BaseAI wolf = Spawn("Wolf", Vector3.zero);
            BaseAI flyer = Spawn("Troll", Vector3.zero);
            Chr(flyer).SetFlying(true);
            BaseAI troll = Spawn("Troll", Vector3.zero);
            // One MoveTo call each, from the origin toward +x.
            foreach (var ai in new[] { wolf, flyer, troll }) ai.MoveTo(Dt, new Vector3(10f, 0f, 0f), 1f, false);
            Assert.Equal(1f, Chr(wolf).GetMoveDir().x, 3);
            Assert.Equal(1f, Chr(flyer).GetMoveDir().x, 3);
            // The troll's direction stays on +z, its initial facing, instead of pointing at the
            // goal on +x.
            Assert.True(Chr(troll).GetMoveDir().normalized.z > 0.99f);
        }

        [Fact]
        public void Frozen_troll_stays_put_and_counts_as_arrived()
        {
            BaseAI troll = Spawn("Troll", Vector3.zero);
            // Sets the frozen flag in this troll's ZDO only; the troll spawned below lacks it and
            // is not frozen.
            troll.GetComponent<ZNetView>().GetZDO().Set(TrollTamePatches.HashFrozen, true);
            // Starts true and is and-ed every frame, so a single false return fails the test.
            bool arrived = true;
            Run(1f, () => arrived &= troll.MoveTo(Dt, new Vector3(0f, 0f, 10f), 1f, false));
            Assert.True(arrived);
            // No movement at all over 1 s (50 steps), to 3 decimals.
            Assert.Equal(0f, troll.transform.position.magnitude, 3);
            Assert.False(TrollTamePatches.IsFrozenTroll(Chr(Spawn("Troll", Vector3.zero))));
        }

        [Fact]
        public void Troll_ice_shoes_are_set_again_by_each_walk_update()
        {
            Character troll = Chr(Spawn("Troll", Vector3.zero));
            // Cleared by hand; one engine step, which runs UpdateWalking, must set it again.
            troll.m_iceShoes = false;
            EngineLoop.Step(Dt);
            Assert.True(troll.m_iceShoes);
        }

        [Fact]
        public void Idle_tamed_troll_is_braked_keeping_gravity()
        {
            Character troll = Chr(Spawn("Troll", Vector3.zero));
            troll.SetTamed(true);
            // The Rigidbody falls at -2; after one step both horizontal parts must be zero while
            // the -2 stays.
            troll.m_currentVel = new Vector3(3f, 0f, 2f);
            troll.GetComponent<Rigidbody>().linearVelocity = new Vector3(3f, -2f, 2f);
            EngineLoop.Step(Dt);
            Assert.Equal(Vector3.zero, troll.m_currentVel);
            Assert.Equal(new Vector3(0f, -2f, 0f), troll.GetComponent<Rigidbody>().linearVelocity);
        }

        [Theory]
        [InlineData("untamed")]
        [InlineData("moving")]
        [InlineData("airborne")]
        [InlineData("on ship")]
        [InlineData("attacking")]
        [InlineData("dead")]
        [InlineData("knocked back")]
        [InlineData("staggering")]
        [InlineData("swimming")]
        [InlineData("flying")]
        [InlineData("wolf")]
        public void Troll_outside_the_brake_rule_keeps_coasting(string state)
        {
            // Each case changes one condition from the braked test's setup (tamed, idle, on
            // ground); the wolf case changes the creature instead.
            Character c = Chr(Spawn(state == "wolf" ? "Wolf" : "Troll", Vector3.zero));
            c.SetTamed(state != "untamed");
            if (state == "moving") c.SetMoveDir(Vector3.right);
            if (state == "airborne") c.SetOnGround(false);
            if (state == "on ship") c.SetStandingOnShip(new GameObject("Karve").AddComponent<Ship>());
            // The attack timer starts at m_attackDuration (1 s), so InAttack still holds after one
            // 0.02 s step.
            if (state == "attacking") c.StartAttack(null, false);
            c.SetDead(state == "dead");
            c.SetKnockedBack(state == "knocked back");
            c.SetStaggering(state == "staggering");
            c.SetSwimming(state == "swimming");
            c.SetFlying(state == "flying");
            c.m_currentVel = new Vector3(3f, 0f, 0f);
            EngineLoop.Step(Dt);
            // Above 2.5 rules out braking: an idle walk toward a zero target lowers 3 by only 8 *
            // 0.02 = 0.16, or 0.08 with ice shoes.
            Assert.True(c.m_currentVel.x > 2.5f);
        }

        [Fact]
        public void SetupAgents_gives_the_troll_size_agent_troll_measures()
        {
            var pf = new GameObject("Pathfinding").AddComponent<Pathfinding>();
            // SetupAgents adds the Troll agent at index 2 as 7, 0.5... rather 7, 1, 0.6; the test
            // expects the plugin's 3.5, 0.8, 1.0 instead.
            var troll = pf.m_agentSettings[2].m_build;
            Assert.Equal((3.5f, 0.8f, 1.0f), (troll.agentHeight, troll.agentRadius, troll.agentClimb));
            // Humanoid at index 0 keeps its height of 2, so only the troll agent changes.
            Assert.Equal(2f, pf.m_agentSettings[0].m_build.agentHeight);
        }
    }
}
