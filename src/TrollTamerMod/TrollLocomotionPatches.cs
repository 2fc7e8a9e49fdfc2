using System;
using HarmonyLib;
using UnityEngine;

namespace TrollTamerMod
{
    /// <summary>
    /// Patches that change HOW Troll-specific BaseAIs move, WITHOUT affecting
    /// other creatures. All gated with IsTroll(...) so only Troll instances
    /// (vanilla Troll + creature_overhaul Troll) are altered.
    ///
    /// Goals:
    ///   1. Smooth turning — override BaseAI.MoveTo via TrollLocomotion so
    ///      the turn happens WHILE moving forward.
    ///   2. Slide on direction change — set Troll's m_iceShoes = true at
    ///      AI Awake, which reuses vanilla's direction-change slide path.
    ///   3. Slope-slide — set m_moveMinAngle high (60°) so small inclines
    ///      keep using normal walk controls; only steep slopes trigger the
    ///      vanilla slide response.
    ///   4. Pathfinding agent — override Pathfinding.SetupAgents to give
    ///      the troll-size agent a 3.5m height and 0.8m radius.
    /// </summary>
    [HarmonyPatch]
    public static class TrollLocomotionPatches
    {
        /// <summary>
        /// These field refs are resolved once when the class loads and reused on every call,
        /// avoiding a reflection lookup per frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> s_characterRef =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<Character, bool> s_iceShoesRef =
            AccessTools.FieldRefAccess<Character, bool>("m_iceShoes");
        private static readonly AccessTools.FieldRef<Character, Vector3> s_currentVelRef =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly System.Reflection.FieldInfo s_agentSettingsField =
            AccessTools.Field(typeof(Pathfinding), "m_agentSettings");

        /// <summary>
        /// Matches on the object name prefix, case-insensitively, so any object whose name starts
        /// with "Troll" is treated as a troll, including clone instances.
        /// </summary>
        private static bool IsTroll(Character c) =>
            c != null && c.name.StartsWith("Troll", StringComparison.OrdinalIgnoreCase);

        // ────────────────────────────────────────────────────────────────
        //  1. BaseAI.MoveTo override (replace vanilla BaseAI.MoveToward* path
        //     for Troll AIs with the smooth TrollLocomotion implementation).
        // ────────────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        [HarmonyPrefix]
        private static bool BaseAI_MoveTo_Prefix(BaseAI __instance, float dt,
            Vector3 point, float dist, bool run, ref bool __result)
        {
            try
            {
                // Returning true in a prefix lets the vanilla method run unchanged for everything
                // that is not handled here.
                if (__instance == null) return true;
                Character c = s_characterRef(__instance);
                if (!IsTroll(c)) return true;

                // Vanilla flying state still uses MoveToward3D — leave it.
                if (c.IsFlying()) return true;

                // Frozen trolls (bodyguard idle) don't move at all.
                if (TrollTamePatches.IsFrozenTroll(c))
                {
                    // Returning true with the original skipped means the caller sees the troll as
                    // arrived and stops trying to move it.
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }

                TrollLocomotion loco = __instance.GetComponent<TrollLocomotion>();
                // The component is added here too for trolls whose Awake postfix did not attach
                // it.
                if (loco == null) loco = __instance.gameObject.AddComponent<TrollLocomotion>();

                __result = loco.MoveTo(__instance, dt, point, dist, run);
                // Skipping the original hands all ground movement for this troll to
                // TrollLocomotion.
                return false; // skip original
            }
            catch (Exception) { return true; }
        }

        // ────────────────────────────────────────────────────────────────
        //  2. Enable the vanilla direction-change slide for Trolls.
        // ────────────────────────────────────────────────────────────────
        /// Set m_iceShoes = true on every Troll BaseAI awake. This leverages
        /// vanilla's direction-change-slide path.
        [HarmonyPatch(typeof(BaseAI), "Awake")]
        [HarmonyPostfix]
        private static void BaseAI_Awake_Postfix(BaseAI __instance)
        {
            try
            {
                Character c = s_characterRef(__instance);
                if (!IsTroll(c)) return;

                // Slide-on-direction-change. Harmless on creature_overhaul
                // Troll (also named "Troll") since the same assumption applies.
                __instance.m_moveMinAngle = 60f;   // slope-slide threshold
                s_iceShoesRef(c) = true;

                // Attach our TrollLocomotion component if BaseAI didn't.
                if (__instance.GetComponent<TrollLocomotion>() == null)
                    __instance.gameObject.AddComponent<TrollLocomotion>();
            }
            catch (Exception) { }
        }

        // ────────────────────────────────────────────────────────────────
        //  3. Pre-UpdateWalking keepalive: force m_iceShoes so
        //     direction-change slides stay enabled.
        // ────────────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        private static void Character_UpdateWalking_Prefix(Character __instance)
        {
            try
            {
                if (!IsTroll(__instance)) return;
                // Re-applied before every walk update so the flag stays set even if something
                // clears it after Awake.
                s_iceShoesRef(__instance) = true;
            }
            catch { /* swallow */ }
        }

        // ────────────────────────────────────────────────────────────────
        //  3b. Post-UpdateWalking brake (after vanilla friction code runs,
        //      before UpdateMovement reads m_currentVel and applies it to
        //      the Rigidbody). This is where the actual "stop immediately
        //      when input stops" braking happens.
        //
        //  Gated so it does nothing while:
        //    • Untamed.
        //    • In attack/knockback/stagger/dead/swimming/flying/ship-stand.
        //    • Currently moving (moveDir has magnitude).
        //    • Not on the ground.
        //  When this fires, currentVel is zeroed AND rb.velocity.xz is zeroed,
        //  killing the coast that vanilla leaves behind.
        // ────────────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPostfix]
        private static void Character_UpdateWalking_Postfix(Character __instance)
        {
            try
            {
                if (!IsTroll(__instance)) return;
                // Wild trolls keep vanilla coasting; only tamed ones are braked.
                if (!__instance.IsTamed()) return; // only scope to tame AIs

                if (__instance.IsDead() || __instance.InAttack()
                    || __instance.IsKnockedBack() || __instance.IsStaggering()) return;
                if (__instance.IsSwimming() || __instance.IsFlying()) return;
                // The ship moves the body itself, so zeroing velocity there would fight the
                // platform motion.
                if (__instance.GetStandingOnShip() != null) return;

                // Moving → don't disturb vanilla physics.
                if (__instance.GetMoveDir().sqrMagnitude > 0.01f) return;
                // Airborne bodies keep their momentum so jumps and falls play out normally.
                if (!__instance.IsOnGround()) return;

                // Zero horizontal currentVel. UpdateMovement will read this
                // value to set rb.velocity next frame, so this is what actually
                // stops the body.
                var cv = s_currentVelRef(__instance);
                // Clears the whole vector, Y included, once horizontal speed exceeds 0.01 m/s
                // (0.01² = 0.0001); values below that threshold are left alone.
                if (cv.x * cv.x + cv.z * cv.z > 0.0001f)
                    s_currentVelRef(__instance) = Vector3.zero;

                // Also zero the Rigidbody's current horizontal velocity in case
                // physics still has momentum (e.g. came out of a slide). Keep
                // Y at whatever it is so gravity/jumps still work.
                var rb = __instance.GetComponent<Rigidbody>();
                // A kinematic body ignores velocity, so only dynamic bodies are braked.
                if (rb != null && !rb.isKinematic)
                {
                    var lv = rb.linearVelocity;
                    // 0.0025 is 0.05², so the body is only braked above 5 cm/s horizontally; Y is
                    // kept so gravity and jumps still act.
                    if (lv.x * lv.x + lv.z * lv.z > 0.0025f)
                        rb.linearVelocity = new Vector3(0f, lv.y, 0f);
                }
            }
            catch { /* swallow */ }
        }

        // ────────────────────────────────────────────────────────────────
        //  4. Pathfinding agent for Trolls.
        //
        //  Each agent settings entry has a nested m_build struct we can
        //  patch directly; the troll-size agent sits at index 2.
        // ────────────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
        [HarmonyPostfix]
        private static void SetupAgents_Postfix(Pathfinding __instance)
        {
            // Errors are swallowed so a changed agent layout only skips this tweak and leaves
            // setup intact.
            try
            {
                // A missing field or a non-list value leaves the agents unchanged.
                var arr = s_agentSettingsField?.GetValue(__instance) as System.Collections.IList;
                if (arr == null) return;

                // Index 2 is taken as the troll-size agent; the bounds check leaves shorter lists
                // untouched.
                int trollIdx = 2;
                if (trollIdx >= arr.Count) return;

                object entry = arr[trollIdx];
                if (entry == null) return;

                var buildField = AccessTools.Field(entry.GetType(), "m_build");
                // m_build is read out as a boxed copy, so the field writes below change only that
                // box; the SetValue after them is what stores the new values back into the entry.
                object buildStruct = buildField.GetValue(entry);
                var structType = buildStruct.GetType();

                AccessTools.Field(structType, "agentHeight").SetValue(buildStruct, 3.5f);
                AccessTools.Field(structType, "agentRadius").SetValue(buildStruct, 0.8f);
                // Sets the agent's climb height to 1.0, alongside the 3.5 height and 0.8 radius.
                AccessTools.Field(structType, "agentClimb").SetValue(buildStruct, 1.0f);

                // Without this write-back the height, radius and climb changes are lost, because a
                // struct read through reflection is a copy.
                buildField.SetValue(entry, buildStruct);
            }
            catch (Exception) { /* swallow */ }
        }
    }
}
