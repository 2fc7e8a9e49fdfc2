using UnityEngine;
using TrollBuildingMod;

namespace TrollTamerMod
{
    /// <summary>
    /// Smooth ground movement for trolls, handed every ground MoveTo by TrollLocomotionPatches.
    /// The heading turns toward the goal at a limited rate while the troll keeps walking along
    /// it, so the troll walks an arc instead of turning on the spot and then walking.
    /// </summary>
    public class TrollLocomotion : MonoBehaviour
    {
        // Degrees per second the heading may turn.
        private const float TurnRate = 120f;
        // Share of the walk speed kept while the heading still points away from the goal, which
        // tightens the arc so the troll cannot circle a close goal forever.
        private const float MinForwardShare = 0.3f;

        /// <summary>Returns true once the troll is within dist of point on the ground plane.</summary>
        public bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            Character c = ai.GetComponent<Character>();
            Vector3 pos = ai.transform.position;
            Vector3 to = point - pos;
            to.y = 0f;
            if (to.magnitude <= dist)
            {
                ai.StopMoving();
                return true;
            }

            // A troll carrying a platform lets its navigator steer the wanted direction around
            // obstacles (or toward a tree it is clearing) first.
            Vector3 wanted = to.normalized;
            TrollPiecesContainer container = ai.GetComponent<TrollPiecesContainer>();
            TrollPlatformNavigator nav = container != null ? container.Navigator : null;
            if (nav != null) nav.HandleMoveTowards(ai, ref wanted);
            wanted.y = 0f;
            if (wanted.sqrMagnitude < 1e-6f) wanted = to;
            wanted.Normalize();

            Vector3 fwd = ai.transform.forward;
            fwd.y = 0f;
            Quaternion heading = Quaternion.LookRotation(fwd.sqrMagnitude > 1e-6f ? fwd : wanted);
            Quaternion next = Quaternion.RotateTowards(heading, Quaternion.LookRotation(wanted), TurnRate * dt);
            // A turn that would swing the platform's footprint into something is not taken; the
            // check only runs while something is near at all.
            if (nav != null && nav.HasNearbyForeign() && nav.RotationStepBlocked(pos, next)) next = heading;

            Vector3 dir = next * Vector3.forward;
            float share = Mathf.Clamp(Vector3.Dot(dir, wanted), MinForwardShare, 1f);
            c.SetLookDir(dir);
            c.SetMoveDir(dir * share);
            c.SetRun(run);
            return false;
        }
    }
}
