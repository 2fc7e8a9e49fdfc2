/*
 * Adjusts the troll's requested movement direction so the platform built onto it can get past
 * obstacles. HandleMoveTowards is the entry point each time the AI moves. It continues an active
 * break, which means walking to a tree or destructible and hitting it, or starts one when the
 * troll has been pressed still against a blocker, or reuses a recent answer, or box-casts ahead
 * and then at widening angles to either side. Every probe uses a footprint and height span baked
 * lazily from the attached pieces' colliders, rebuilt when the owner's PiecesVersion changes or
 * Invalidate runs. Stall tracking flips the preferred steering side and throttles player messages,
 * and failed break targets are remembered briefly so they are not retried at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TrollBuildingMod;

// Makes the troll drive its placed platform around obstacles instead of
// driving through it. The platform's colliders are baked into the troll's
// local frame as a footprint box and height span, and probes are box casts
// and overlap tests sized to that footprint.
public class TrollPlatformNavigator {
    /// <summary>
    /// Small turn angles in degrees, tried in order on the preferred side and then on the other
    /// side, each with a SideCastLength box cast.
    /// </summary>
    private static readonly float[] DeflectAngles = new float[] { 12f, 25f, 40f };
    /// <summary>
    /// Wider turn angles used only after the small turns and breaking have both failed; the first
    /// clear one wins, otherwise the longest cast does.
    /// </summary>
    private static readonly float[] WideAngles = new float[] { 55f, 70f, 85f, 100f };
    /// <summary>
    /// Layers every obstacle probe in this class tests; colliders on other layers are never seen as
    /// blockers.
    /// </summary>
    private static readonly int ObstacleMask = LayerMask.GetMask(new[]
    {
        "Default", "static_solid", "Default_small", "piece"
    });

    /// <summary>
    /// Ahead of the troll, a cast this long with no hit means no steering is applied.
    /// </summary>
    private const float MainCastLength = 2.6f;
    private const float SideCastLength = 1.8f;
    private const float SideMargin = 0.25f;
    private const float StepClearance = 1.4f;
    private const float CacheTime = 0.12f;
    private const float BreakPickMax = 6f;
    private const float BreakSwingRange = 3f;
    private const float BreakSwingInterval = 1.15f;
    private const float BreakDamage = 250f;
    private const int BreakToolTier = 4;
    private const float BreakTimeout = 25f;
    private const float ForwardDotMin = 0.25f;
    private const float FailedTreeMemory = 30f;
    private const float FailedTreeRadius = 2f;
    private const float StallMsgTime = 6f;
    private const float StallSideFlip = 3f;
    private const float DetailProbeRadius = 0.75f;
    private const float FootMaxHalfExtent = 12f;
    private const float FootMaxCenterOffset = 8f;
    private const float FootMaxRadius = 16f;
    private const float FootGarbageDist = 25f;

    private readonly TrollPiecesContainer m_owner;
    /// <summary>
    /// One-entry cache: a flattened input direction, the steering answer given for it and when it
    /// was computed; HandleMoveTowards reuses it for up to CacheTime seconds.
    /// </summary>
    private bool m_cacheValid;
    private Vector3 m_cacheIn;
    private Vector3 m_cacheOut;
    private float m_cacheTime;
    /// <summary>
    /// Preferred deflection side: +1, -1, or 0 when no preference is held; 0 is treated like +1.
    /// </summary>
    private int m_steerSide;
    private float m_stallTimer;
    private float m_stallFlipMark;
    private Vector3 m_lastStallPos;
    /// <summary>
    /// Starts at -30 so the first throttled message is not held back by the 15 s gap in
    /// NotifyBlocked.
    /// </summary>
    private float m_lastBlockedMsg = -30f;
    private float m_lastTreeMsg = -30f;

    // Detects the troll standing pressed against a blocker while the
    // route is active.
    private const float PressTime = 0.9f;
    private const float PressSpeed = 0.35f;
    /// <summary>
    /// Minimum dot between heading and blocker for a pressed start; about -0.25 admits blockers up
    /// to roughly 104 degrees off the heading, far wider than the forward cast path.
    /// </summary>
    private const float PressedMinDot = -0.25f;

    private float m_pressTimer;

    // A tree is only worth chopping when the troll is pointed at it.
    private BreakTarget m_break;
    /// <summary>
    /// Time of the last swing in range, or of the break's start; HandleBreaking abandons the target
    /// once BreakTimeout passes without a new swing.
    /// </summary>
    private float m_lastLandedSwing = -30f;
    private float m_nextSwing;
    private int m_swingCount;
    /// <summary>
    /// Parallel lists of abandoned break-target positions and the times they were recorded; the
    /// same index refers to the same entry in both.
    /// </summary>
    private readonly List<Vector3> m_failedTreePos = new();
    private readonly List<float> m_failedTreeTime = new();

    /// <summary>
    /// Owner PiecesVersion the footprint was last baked for; -1 forces a rebake.
    /// </summary>
    private int m_footVersion = -1;
    private readonly List<Vector2> m_footPoints = new();
    private float[] m_footHeights = { 3f };
    private float m_footRadius;
    private float m_boxHalfX = 1.5f;
    private float m_boxHalfZ = 1.5f;

    // Vertical span the footprint occupies, in troll-local y. Probes sweep
    // this band so anything at platform height counts, while a low kerb
    // does not.
    private float m_spanMin = 2f;
    private float m_spanMax = 4.5f;
    private float m_spanMid = 3.2f;
    private float m_spanHalf = 1.2f;

    /// <summary>
    /// Looks up a type by full name in every loaded assembly and returns it only if it derives from
    /// MonoBehaviour; any lookup exception yields null.
    /// </summary>
    private static System.Type FindTreeTypeByName(string name)
    {
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(name, false);
                if (t != null && typeof(MonoBehaviour).IsAssignableFrom(t)) return t;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Resolved once, when the class is first used; when null, FindBreakableComponent simply skips
    /// that lookup.
    /// </summary>
    private static readonly Type s_treeSyncType = FindTreeTypeByName("TreeSync");
    private static readonly Type s_treeLogType = FindTreeTypeByName("TreeLog");

    /// <summary>
    /// The current break target: the component found, the same object as IDestructible for damage,
    /// and the point on its collider that the troll walks to.
    /// </summary>
    private class BreakTarget
    {
        public MonoBehaviour Comp;
        public IDestructible Destructible;
        public Vector3 Pos;
    }

    // Dungeon entrances and their geometry are never chopped.
    private static bool IsDungeonCollider(Collider c)
    {
        // Matching is by case-insensitive substring, so any object whose name contains one of
        // these words is excluded, including anything with "cube" in it.
        string n = c.gameObject.name;
        if (string.IsNullOrEmpty(n)) return false;
        n = n.ToLowerInvariant();
        return n.Contains("base_model") || n.Contains("entrance") || n.Contains("dungeon") ||
               n.Contains("crypt") || n.Contains("cube");
    }

    public TrollPlatformNavigator(TrollPiecesContainer owner)
    {
        m_owner = owner;
    }

    /// <summary>
    /// Forces the footprint to be rebaked on next use and discards the cached steering answer.
    /// </summary>
    public void Invalidate()
    {
        m_footVersion = -1;
        m_cacheValid = false;
    }

    public bool IsBreaking => m_break != null;

    /// <summary>
    /// Reading this can trigger a footprint bake, including Physics.SyncTransforms.
    /// </summary>
    public float FootprintRadius
    {
        get
        {
            BakeFootprintIfNeeded();
            return m_footRadius;
        }
    }

    public void HandleMoveTowards(BaseAI ai, ref Vector3 dir)
    {
        var flat = new Vector3(dir.x, 0f, dir.z);
        // A purely vertical or zero request leaves dir unchanged.
        if (flat.sqrMagnitude < 1e-6f) return;
        flat.Normalize();

        if (m_break != null)
        {
            HandleBreaking(ai, ref dir);
            TrackStall(ai);
            return;
        }

        if (CheckPressed(ai, flat))
        {
            HandleBreaking(ai, ref dir);
            TrackStall(ai);
            return;
        }

        // A dot above 0.95 means the new heading is within about 18 degrees of the cached one, so
        // the earlier answer is reused until 0.12 s have passed.
        if (m_cacheValid && Time.time - m_cacheTime < CacheTime && Vector3.Dot(m_cacheIn, flat) > 0.95f)
        {
            dir = m_cacheOut;
            TrackStall(ai);
            return;
        }

        Vector3 pos = ai.transform.position;
        m_cacheTime = Time.time;
        m_cacheIn = flat;

        // head keeps the nearest blocker of this cast so step 2 can try to break it.
        float clear = CastDir(pos, flat, MainCastLength, out Collider head);
        if (clear >= MainCastLength)
        {
            // When clear, only the cache is updated and the caller's dir is left exactly as passed
            // in, vertical part included.
            m_cacheOut = flat;
            m_cacheValid = true;
            m_steerSide = 0;
            TrackStall(ai);
            return;
        }

        // With m_steerSide 0 or +1 the positive angles are tried first; after a success the side
        // that worked becomes the preference.
        int first = m_steerSide >= 0 ? 1 : -1;

        // 1. both sides, small turns first - never goes pointlessly wide
        for (int pass = 0; pass < 2; pass++)
        {
            float side = pass == 0 ? first : -first;
            foreach (float a in DeflectAngles)
            {
                var cand = Quaternion.Euler(0f, a * side, 0f) * flat;
                if (CastDir(pos, cand, SideCastLength, out var _) >= SideCastLength)
                {
                    m_cacheOut = cand;
                    m_cacheValid = true;
                    m_steerSide = (int)side;
                    dir = cand;
                    TrackStall(ai);
                    return;
                }
            }
        }

        // 2. Nothing works. When a tree is what is in the way, chop it.
        if (head != null && IsRouteActive() &&
            TryStartBreaking(ai, pos, flat, head, SideMargin))
        {
            m_cacheValid = false;
            HandleBreaking(ai, ref dir);
            TrackStall(ai);
            return;
        }

        // 3. genuinely sealed - take the widest option
        Vector3 best = flat;
        // The straight cast's distance is the baseline; a wide angle must beat the current best by
        // more than 0.3 to replace it, so near ties keep the earlier, smaller turn.
        float bestDist = clear;
        bool clean = false;
        for (int pass = 0; pass < 2 && !clean; pass++)
        {
            float side = pass == 0 ? first : -first;
            foreach (float a in WideAngles)
            {
                var cand = Quaternion.Euler(0f, a * side, 0f) * flat;
                float d = CastDir(pos, cand, SideCastLength, out var _);
                if (d >= SideCastLength)
                {
                    best = cand;
                    clean = true;
                    break;
                }

                if (d > bestDist + 0.3f)
                {
                    bestDist = d;
                    best = cand;
                }
            }
        }

        m_cacheOut = best;
        m_cacheValid = true;
        // When no clean angle is found, m_steerSide is kept so the next call searches the same
        // side first.
        if (clean) m_steerSide = 0;
        dir = best;
        TrackStall(ai);
    }

    // While a tree is in the way the troll faces it and chips away, rather
    // than turning sideways where the platform would graze the trunk.
    private void HandleBreaking(BaseAI ai, ref Vector3 dir)
    {
        // A combat target or a stopped route ends the break at once without recording the target
        // as failed.
        if (ai.GetTargetCreature() != null || !IsRouteActive())
        {
            CancelBreak();
            return;
        }

        var comp = m_break?.Comp;
        // The second test catches a Unity object that has been destroyed, such as a felled tree,
        // while the reference is still held.
        if (comp == null || !comp)
        {
            CancelBreak();
            m_cacheValid = false;
            return;
        }

        // Each swing in range renews m_lastLandedSwing, so this fires only after 25 s spent out of
        // range; the target is then blacklisted for FailedTreeMemory and the steering side
        // flipped.
        if (Time.time - m_lastLandedSwing > BreakTimeout)
        {
            RememberFailedTree(m_break.Comp.transform.position);
            CancelBreak();
            m_steerSide = -m_steerSide;
            m_cacheValid = false;
            return;
        }

        Vector3 pos = ai.transform.position;
        Vector3 toTree = m_break.Pos - pos;
        toTree.y = 0f;
        float dist = toTree.magnitude;
        // Facing the target point rather than steering around it; when practically on top of it
        // the troll keeps its current forward.
        if (dist > 0.05f) dir = toTree / dist;
        else dir = ai.transform.forward;

        // In range: play the troll's own attack and apply the hit directly.
        if (dist <= BreakSwingRange && Time.time >= m_nextSwing)
        {
            // Swings are spaced by BreakSwingInterval; the first comes as soon as the target is in
            // range because TryStartBreaking sets m_nextSwing to 0.
            m_nextSwing = Time.time + BreakSwingInterval;

            var trollChr = m_owner.TrollCharacter;
            if (trollChr != null && !trollChr.InAttack())
            {
                // The attack only plays the animation; damage comes from ApplyBreakDamage whether
                // or not an attack started.
                try { trollChr.StartAttack(null, false); }
                catch (Exception) { }
            }

            m_swingCount++;
            m_lastLandedSwing = Time.time;
            ApplyBreakDamage();
        }
    }

    // The troll can rest against a blocker without the forward cast
    // seeing it. When the rigidbody has barely moved for PressTime while
    // the route is active, look for a breakable blocker in the footprint.
    private bool CheckPressed(BaseAI ai, Vector3 dir)
    {
        if (m_break != null) return false;
        if (!IsRouteActive())
        {
            m_pressTimer = 0f;
            return false;
        }

        var rb = m_owner.TrollRigidbody;
        if (rb == null) return false;

        Vector3 velocity = rb.linearVelocity;
        velocity.y = 0f;
        // Compared squared: a horizontal speed over 0.35 resets the timer.
        if (velocity.sqrMagnitude > PressSpeed * PressSpeed)
        {
            // The troll is still getting somewhere.
            m_pressTimer = 0f;
            return false;
        }

        m_pressTimer += Time.deltaTime;
        if (m_pressTimer < PressTime) return false;
        // Reset after each check, so a failed search waits another PressTime before the next
        // overlap query.
        m_pressTimer = 0f;

        // Only a blocker overlapping the troll's own footprint counts.
        Collider foreignC = FindPressedBlocker(ai);
        if (foreignC == null) return false;
        if (TryStartBreaking(ai, ai.transform.position, dir, foreignC, PressedMinDot))
        {
            m_cacheValid = false;
            return true;
        }

        return false;
    }

    // Sweeps every collider close enough to overlap the footprint, not
    // just what a facing cast happens to hit. The nearest foreign,
    // non-dungeon collider wins.
    private static readonly Collider[] s_hits = new Collider[32];

    /// <summary>
    /// The box is centered on the troll's position at the footprint's mid height, rotated by its
    /// yaw, and padded 0.3 sideways and 0.2 vertically; only the first 32 overlaps fit the shared
    /// buffer.
    /// </summary>
    private Collider FindPressedBlocker(BaseAI ai)
    {
        BakeFootprintIfNeeded();
        Vector3 pos = ai.transform.position;
        float ground = GroundY(pos);
        var rot = Quaternion.Euler(0f, ai.transform.eulerAngles.y, 0f);
        var center = new Vector3(pos.x, ground + m_spanMid, pos.z);
        var half = new Vector3(m_boxHalfX + 0.3f, m_spanHalf + 0.2f, m_boxHalfZ + 0.3f);
        int n = Physics.OverlapBoxNonAlloc(center, half, s_hits, rot, ObstacleMask,
            QueryTriggerInteraction.Ignore);

        Collider best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var c = s_hits[i];
            if (!IsForeign(c)) continue;
            if (IsDungeonCollider(c)) continue;

            // Distance is horizontal, from the troll to the closest point on the collider.
            float d = Utils.DistanceXZ(ClosestPointOn(c, pos), pos);
            if (d >= bestDist) continue;
            bestDist = d;
            best = c;
        }

        return best;
    }

    /// <summary>
    /// Returns true only after setting m_break; each early return leaves the navigator unchanged.
    /// </summary>
    private bool TryStartBreaking(BaseAI ai, Vector3 pos, Vector3 dir, Collider c,
        float minDot = ForwardDotMin)
    {
        if (m_owner.TrollCharacter == null) return false;
        if (m_owner.TrollCharacter.IsDead()) return false;
        if (ai.GetTargetCreature() != null) return false;
        if (IsDungeonCollider(c)) return false;

        var tree = FindBreakableComponent(c);
        if (tree == null) return false;

        // Building pieces, platform parts, creatures and anything under the owner are never
        // targeted, nor anything within FailedTreeRadius of a recently abandoned target.
        if (tree.GetComponentInParent<Piece>() != null) return false;
        if (tree.GetComponentInParent<TrollPieceTag>() != null) return false;
        if (tree.GetComponentInParent<Character>() != null) return false;
        if (tree.transform.IsChildOf(m_owner.transform)) return false;
        if (IsRecentlyFailedTree(tree.transform.position)) return false;

        Vector3 target = ClosestPointOn(c, pos);
        Vector3 toTree = target - pos;
        toTree.y = 0f;
        // Compared squared: a target point within 0.1 of the troll horizontally gives no usable
        // direction and is rejected.
        if (toTree.sqrMagnitude < 0.01f) return false;
        if (Vector3.Dot(dir, toTree.normalized) < minDot) return false;

        float horizDist = Utils.DistanceXZ(target, pos);
        if (horizDist > BreakPickMax) return false;

        m_break = new BreakTarget
        {
            Comp = tree,
            Destructible = tree as IDestructible,
            Pos = target
        };
        // Starting the timeout clock now gives the troll BreakTimeout seconds to reach range.
        m_lastLandedSwing = Time.time;
        m_nextSwing = 0f;
        m_swingCount = 0;
        // The message is shown at most once every 10 s.
        if (Time.time - m_lastTreeMsg > 10f)
        {
            m_lastTreeMsg = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                TrollWalkLoc.T("The troll is clearing the way", "Тролль расчищает путь", "Троль розчищає шлях", "El trol está despejando el camino"));
        }

        return true;
    }

    private void CancelBreak() => m_break = null;

    /// <summary>
    /// One hit carries 250 in each of generic, chop and pickaxe damage at tool tier 4, aimed upward
    /// at a point 1 above the target; exceptions from Damage are swallowed.
    /// </summary>
    private void ApplyBreakDamage()
    {
        if (m_break == null || m_break.Destructible == null) return;
        try
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = BreakDamage;
            hit.m_damage.m_chop = BreakDamage;
            hit.m_damage.m_pickaxe = BreakDamage;
            hit.m_toolTier = BreakToolTier;
            hit.m_point = m_break.Pos + Vector3.up;
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.Tree;
            m_break.Destructible.Damage(hit);
        }
        catch (Exception)
        {
        }
    }

    // Box cast along dir at the footprint's height span. Returns the
    // distance to the nearest foreign blocker, or length when clear.
    private float CastDir(Vector3 pos, Vector3 dir, float length, out Collider blocker)
    {
        blocker = null;
        BakeFootprintIfNeeded();
        float ground = GroundY(pos);
        // The box starts just ahead of the footprint's front, offset by the half length plus 0.3,
        // so the troll's own body is not the first hit; it is as wide as the footprint plus 0.25
        // on each side.
        Vector3 origin = new Vector3(pos.x, ground + m_spanMid, pos.z) + dir * (m_boxHalfZ + 0.3f);
        Vector3 half = new Vector3(m_boxHalfX + 0.25f, m_spanHalf + 0.1f, 0.5f);
        // The box is oriented with LookRotation(dir), so x is across the heading and its depth
        // along dir is 1. dir must be non-zero. Only the first 16 hits are examined, and a
        // collider already overlapping the start box reports distance 0, which counts as fully
        // blocked.
        int n = Physics.BoxCastNonAlloc(origin, half, dir, s_castHits,
            Quaternion.LookRotation(dir), length, ObstacleMask, QueryTriggerInteraction.Ignore);

        float nearest = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var c = s_castHits[i].collider;
            if (!IsForeign(c)) continue;
            if (s_castHits[i].distance >= nearest) continue;
            nearest = s_castHits[i].distance;
            blocker = c;
        }

        return blocker == null ? length : nearest;
    }

    private static readonly RaycastHit[] s_castHits = new RaycastHit[16];

    // Non-convex mesh colliders do not support ClosestPoint, so those fall
    // back to their bounds.
    private static Vector3 ClosestPointOn(Collider c, Vector3 to)
    {
        try
        {
            // An exception from ClosestPoint also falls through to the bounds.
            if (c is not MeshCollider mc || mc.convex) return c.ClosestPoint(to);
        }
        catch
        {
        }
        return c.bounds.ClosestPoint(to);
    }

    private static MonoBehaviour FindBreakableComponent(Collider c)
    {
        // Checked in this order and stopping at the first match, so a TreeBase parent wins over a
        // Destructible one; mine rocks are excluded, and the result must implement IDestructible.
        Component t = c.GetComponentInParent<TreeBase>();
        if (t == null && s_treeSyncType != null) t = c.GetComponentInParent(s_treeSyncType);
        if (t == null && s_treeLogType != null) t = c.GetComponentInParent(s_treeLogType);
        if (t == null) t = c.GetComponentInParent<Destructible>();
        if (t is MineRock || t is MineRock5) return null;
        var mb = t as MonoBehaviour;
        return mb is IDestructible ? mb : null;
    }

    private bool IsRecentlyFailedTree(Vector3 p)
    {
        // Expired entries are pruned first, walking backwards so removals do not shift indices
        // still to be visited.
        for (int i = m_failedTreePos.Count - 1; i >= 0; i--)
            if (Time.time - m_failedTreeTime[i] > FailedTreeMemory)
            {
                m_failedTreePos.RemoveAt(i);
                m_failedTreeTime.RemoveAt(i);
            }

        for (int i = 0; i < m_failedTreePos.Count; i++)
            if (Utils.DistanceSqr(m_failedTreePos[i], p) < FailedTreeRadius * FailedTreeRadius)
                return true;
        return false;
    }

    private void RememberFailedTree(Vector3 p)
    {
        // A position near an entry already held is not added again; past 16 entries the oldest is
        // dropped.
        if (IsRecentlyFailedTree(p)) return;
        m_failedTreePos.Add(p);
        m_failedTreeTime.Add(Time.time);
        if (m_failedTreePos.Count > 16)
        {
            m_failedTreePos.RemoveAt(0);
            m_failedTreeTime.RemoveAt(0);
        }
    }

    private void TrackStall(BaseAI ai)
    {
        Vector3 pos = ai.transform.position;
        // Time accumulates while the troll stays within 0.15 of the anchor point; moving farther
        // moves the anchor and clears both timers.
        if (Utils.DistanceXZ(pos, m_lastStallPos) < 0.15f)
        {
            m_stallTimer += Time.deltaTime;
            // About every 3 s of standing still the steering side flips and the cache is dropped;
            // a side of 0 stays 0 when negated. Past 6 s both timers restart and NotifyBlocked
            // runs.
            if (m_stallTimer - m_stallFlipMark > StallSideFlip)
            {
                m_stallFlipMark = m_stallTimer;
                m_steerSide = -m_steerSide;
                m_cacheValid = false;
            }
            if (m_stallTimer > StallMsgTime)
            {
                m_stallTimer = 0f;
                m_stallFlipMark = 0f;
                NotifyBlocked();
            }
        }
        else
        {
            m_stallTimer = 0f;
            m_stallFlipMark = 0f;
            m_lastStallPos = pos;
        }
    }

    private void NotifyBlocked()
    {
        // At most one message every 15 s.
        if (Time.time - m_lastBlockedMsg < 15f) return;
        m_lastBlockedMsg = Time.time;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            TrollWalkLoc.T("The troll cannot squeeze through with its platform", "Тролль не может протиснуться с платформой", "Троль не може протиснутися з платформою", "El trol no puede pasar con su plataforma"));
    }

    private bool IsRouteActive()
    {
        try
        {
            // The route counts as active only when the owner's network view is valid and its ZDO
            // holds HashActive as true; any failure reads as inactive.
            var nv = m_owner.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            var zdo = nv.GetZDO();
            return zdo != null && zdo.GetBool(TrollWalkConstants.HashActive, false);
        }
        catch
        {
            return false;
        }
    }

    private void BakeFootprintIfNeeded()
    {
        // Rebakes when the owner's PiecesVersion differs from the baked one or no footprint points
        // exist.
        if (m_footVersion == m_owner.PiecesVersion && m_footPoints.Count > 0) return;
        m_footVersion = m_owner.PiecesVersion;

        var root = m_owner.transform;
        bool any = false;
        float minX = float.MaxValue, maxX = float.MinValue;
        float minY = float.MaxValue, maxY = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;

        // Sync first, or every collider's bounds is the pose it was placed at
        // rather than where the local transform has since carried it.
        Physics.SyncTransforms();

        foreach (var nv in m_owner.AttachedPieces)
        {
            if (nv == null) continue;
            foreach (var col in nv.GetComponentsInChildren<Collider>(false))
            {
                if (col == null || !col.enabled) continue;
                var b = col.bounds;
                // Colliders whose bounds center lies more than 25 from the root are left out of
                // the footprint.
                if ((b.center - root.position).sqrMagnitude > FootGarbageDist * FootGarbageDist) continue;

                // The three bits of i pick min or max on each axis, giving all eight corners of
                // the world bounds, which are then measured in the owner's local frame.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 l = root.InverseTransformPoint(corner);
                    if (l.x < minX) minX = l.x;
                    if (l.x > maxX) maxX = l.x;
                    if (l.y < minY) minY = l.y;
                    if (l.y > maxY) maxY = l.y;
                    if (l.z < minZ) minZ = l.z;
                    if (l.z > maxZ) maxZ = l.z;
                }

                any = true;
            }
        }

        if (!any)
        {
            // With no usable collider a default 1.8 by 1.8 box from 0.3 to 4.2 high is used.
            minX = -0.9f; maxX = 0.9f;
            minZ = -0.9f; maxZ = 0.9f;
            minY = 0.3f; maxY = 4.2f;
        }

        // The center is clamped to within 8 of the origin and each half extent capped at 12.
        float cx = Mathf.Clamp((minX + maxX) * 0.5f, -FootMaxCenterOffset, FootMaxCenterOffset);
        float cz = Mathf.Clamp((minZ + maxZ) * 0.5f, -FootMaxCenterOffset, FootMaxCenterOffset);
        m_boxHalfX = Mathf.Min((maxX - minX) * 0.5f, FootMaxHalfExtent);
        m_boxHalfZ = Mathf.Min((maxZ - minZ) * 0.5f, FootMaxHalfExtent);

        // The span starts no lower than StepClearance and is at least 0.6 tall. For the default
        // box: span 1.4 to 4.2, mid 2.8, half 1.4.
        m_spanMin = Mathf.Max(minY, StepClearance);
        m_spanMax = Mathf.Max(maxY, m_spanMin + 0.6f);
        m_spanMid = (m_spanMin + m_spanMax) * 0.5f;
        m_spanHalf = (m_spanMax - m_spanMin) * 0.5f;

        // Center offset plus half diagonal plus 0.15, capped at 16; the default box gives 0 + 1.27
        // + 0.15, about 1.42.
        m_footRadius = Mathf.Min(
            new Vector2(cx, cz).magnitude + Mathf.Sqrt(m_boxHalfX * m_boxHalfX + m_boxHalfZ * m_boxHalfZ) + 0.15f,
            FootMaxRadius);

        // A tall span gets a second, lower probe height.
        if (m_spanMax - m_spanMin > SideCastLength)
            m_footHeights = new[] { m_spanMin + 0.5f, m_spanMid };
        else
            m_footHeights = new[] { m_spanMid };

        m_footPoints.Clear();
        const float step = 0.85f;
        // The four edges, then the four corners. The default box gives 4 points per edge plus 4
        // corners, 20 points in all.
        AddEdgePoints(m_footPoints, cx - m_boxHalfX, cx + m_boxHalfX, cz - m_boxHalfZ, step, true);
        AddEdgePoints(m_footPoints, cx - m_boxHalfX, cx + m_boxHalfX, cz + m_boxHalfZ, step, true);
        AddEdgePoints(m_footPoints, cz - m_boxHalfZ, cz + m_boxHalfZ, cx - m_boxHalfX, step, false);
        AddEdgePoints(m_footPoints, cz - m_boxHalfZ, cz + m_boxHalfZ, cx + m_boxHalfX, step, false);
        m_footPoints.Add(new Vector2(cx - m_boxHalfX, cz - m_boxHalfZ));
        m_footPoints.Add(new Vector2(cx + m_boxHalfX, cz - m_boxHalfZ));
        m_footPoints.Add(new Vector2(cx - m_boxHalfX, cz + m_boxHalfZ));
        m_footPoints.Add(new Vector2(cx + m_boxHalfX, cz + m_boxHalfZ));
    }

    // Evenly spaced points along one footprint edge; xAxis says whether
    // the edge runs along local x (fixedV is then z) or along local z.
    private static void AddEdgePoints(List<Vector2> pts, float from, float to, float fixedV, float step,
        bool xAxis)
    {
        // At least one interval, and both ends are included. An edge of 1.8 gives ceil(2.12) = 3
        // intervals, so 4 points spaced 0.6 apart.
        int n = Mathf.Max(1, Mathf.CeilToInt((to - from) / step));
        for (int i = 0; i <= n; i++)
        {
            float t = from + (to - from) * i / n;
            pts.Add(xAxis ? new Vector2(t, fixedV) : new Vector2(fixedV, t));
        }
    }

    private static float GroundY(Vector3 p)
    {
        if (ZoneSystem.instance != null)
        {
            try
            {
                // Uses the zone system's ground height when it has one; otherwise, or on an
                // exception, the probe's own y.
                if (ZoneSystem.instance.GetGroundHeight(p, out float h)) return h;
            }
            catch
            {
            }
        }
        return p.y;
    }

    private bool IsForeign(Collider c)
    {
        // Triggers, the owner's own hierarchy, anything on the troll's rigidbody and anything
        // tagged as a troll piece are not obstacles.
        if (c == null || c.isTrigger) return false;
        if (c.transform.IsChildOf(m_owner.transform)) return false;
        var rb = m_owner.TrollRigidbody;
        if (rb != null && c.attachedRigidbody == rb) return false;
        if (c.GetComponentInParent<TrollPieceTag>() != null) return false;
        return true;
    }

    private bool AnyForeign(Vector3 pos, float radius)
    {
        // Shares the static 32-entry buffer with FindPressedBlocker, so results from one are
        // overwritten by the other.
        int n = Physics.OverlapSphereNonAlloc(pos, radius, s_hits, ObstacleMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (IsForeign(s_hits[i])) return true;
        return false;
    }

    // Probes at the middle of the platform's height span rather than the
    // ground, so anything reaching into the footprint at that level counts.
    public bool HasNearbyForeign()
    {
        BakeFootprintIfNeeded();
        if (m_footRadius <= 0f) return false;
        var pos = m_owner.transform.position;
        // Height here is measured from the owner's position, not the ground, and the radius is one
        // beyond the footprint radius.
        return AnyForeign(new Vector3(pos.x, pos.y + m_spanMid, pos.z), m_footRadius + 1f);
    }

    // Whether turning to candidate would aim the troll's footprint into
    // something. Only rotates footprint points and probes small spheres
    // at each probe height.
    public bool RotationStepBlocked(Vector3 pos, Quaternion candidate)
    {
        BakeFootprintIfNeeded();
        for (int i = 0; i < m_footPoints.Count; i++)
        {
            // Footprint points are local x,z offsets turned by the full candidate rotation and
            // placed around pos. Each point is tested at every probe height, so the default
            // footprint can cost 40 sphere queries.
            Vector3 world = candidate * new Vector3(m_footPoints[i].x, 0f, m_footPoints[i].y);
            float wx = pos.x + world.x;
            float wz = pos.z + world.z;
            for (int j = 0; j < m_footHeights.Length; j++)
            {
                if (AnyForeign(new Vector3(wx, pos.y + m_footHeights[j], wz), DetailProbeRadius)) return true;
            }
        }
        return false;
    }
}
