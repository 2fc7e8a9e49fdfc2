// Stand-in for the game's creatures, AI, title screen, pathfinding and local player. Not the game:
// plain working versions of the members the mod reads, patches or calls. Every method the mod
// patches is NoInlining, so a patch runs whoever calls it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => instance = this;
}

public class Ship : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 3f;
    public float m_runSpeed = 6f;
    public float m_acceleration = 8f;
    public float m_turnSpeed = 150f;
    public float m_attackDuration = 1f;

    // Read and written by name by the mod's patches.
    public bool m_iceShoes;
    public Vector3 m_currentVel;

    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private bool m_run;
    private float m_attackTimer;
    private bool m_tamed, m_flying, m_dead, m_knockedBack, m_staggering, m_swimming, m_onGround = true;
    private Ship m_standingOnShip;
    private readonly Collider[] m_overlaps = new Collider[32];

    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsFlying() => m_flying;
    public void SetFlying(bool flying) => m_flying = flying;
    public bool IsDead() => m_dead;
    public void SetDead(bool dead) => m_dead = dead;
    public bool IsKnockedBack() => m_knockedBack;
    public void SetKnockedBack(bool knockedBack) => m_knockedBack = knockedBack;
    public bool IsStaggering() => m_staggering;
    public void SetStaggering(bool staggering) => m_staggering = staggering;
    public bool IsSwimming() => m_swimming;
    public void SetSwimming(bool swimming) => m_swimming = swimming;
    public bool IsOnGround() => m_onGround;
    public void SetOnGround(bool onGround) => m_onGround = onGround;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public void SetStandingOnShip(Ship ship) => m_standingOnShip = ship;
    public bool InAttack() => m_attackTimer > 0f;

    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir.magnitude > 1f ? dir.normalized : dir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir;
    public void SetRun(bool run) => m_run = run;

    /// <summary>Starts a swing that lasts m_attackDuration; refused while one is running or when dead.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_dead || InAttack()) return false;
        m_attackTimer = m_attackDuration;
        return true;
    }

    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        m_attackTimer -= dt;
        UpdateWalking(dt);
        UpdateMovement(dt);
    }

    /// <summary>Moves m_currentVel toward the move direction at walk or run speed and turns toward the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        Vector3 target = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
        // Ice shoes keep more of the old velocity on a change of direction: a slide.
        float accel = m_iceShoes ? m_acceleration * 0.5f : m_acceleration;
        Vector3 next = Vector3.MoveTowards(m_currentVel, target, accel * dt);
        m_currentVel = new Vector3(next.x, m_currentVel.y, next.z);

        var look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 1e-4f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look), m_turnSpeed * dt);
    }

    // Carries the body and its Rigidbody along m_currentVel; a step that would push any of the
    // body's colliders into a foreign solid collider is not taken.
    private void UpdateMovement(float dt)
    {
        var rb = GetComponent<Rigidbody>();
        if (rb != null && rb.isKinematic) return;
        var vel = new Vector3(m_currentVel.x, rb != null ? rb.linearVelocity.y : 0f, m_currentVel.z);
        var step = new Vector3(vel.x, 0f, vel.z) * dt;
        if (step.sqrMagnitude > 0f && Blocked(step))
        {
            vel = new Vector3(0f, vel.y, 0f);
            step = Vector3.zero;
        }
        transform.position += step;
        if (rb != null) rb.linearVelocity = vel;
    }

    private bool Blocked(Vector3 step)
    {
        foreach (var col in GetComponentsInChildren<Collider>())
        {
            if (!col.enabled || col.isTrigger) continue;
            Vector3 center = col.bounds.center, half = col.bounds.extents;
            Quaternion rot = Quaternion.identity;
            if (col is BoxCollider box)
            {
                center = box.transform.TransformPoint(box.center);
                half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                rot = box.transform.rotation;
            }
            int before = Physics.OverlapBoxNonAlloc(center, half, m_overlaps, rot, ~0, QueryTriggerInteraction.Ignore);
            var already = new HashSet<Collider>();
            for (int i = 0; i < before; i++) already.Add(m_overlaps[i]);
            int after = Physics.OverlapBoxNonAlloc(center + step, half, m_overlaps, rot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < after; i++)
                if (!m_overlaps[i].transform.IsChildOf(transform) && !already.Contains(m_overlaps[i])) return true;
        }
        return false;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_moveMinAngle = 10f;

    protected Character m_character;
    private Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Heads straight for the point; true once within dist of it on the ground plane.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        m_character.SetMoveDir(to.normalized);
        m_character.SetLookDir(to.normalized);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    public Character GetTargetCreature() => m_targetCreature;
    public void SetTargetCreature(Character target) => m_targetCreature = target;
}

public class Pathfinding : MonoBehaviour
{
    public class AgentSettings
    {
        public string m_name;
        public NavMeshBuildSettings m_build;
    }

    public readonly List<AgentSettings> m_agentSettings = new List<AgentSettings>();

    private void Awake() => SetupAgents();

    /// <summary>One agent a creature size; index 2 is the troll-size agent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAgents()
    {
        m_agentSettings.Clear();
        AddAgent("Humanoid", 2f, 0.4f, 0.75f);
        AddAgent("HumanoidBig", 2.5f, 0.5f, 0.75f);
        AddAgent("Troll", 7f, 1f, 0.6f);
        AddAgent("GoblinBrute", 3.5f, 0.8f, 0.75f);
    }

    private void AddAgent(string name, float height, float radius, float climb) =>
        m_agentSettings.Add(new AgentSettings
        {
            m_name = name,
            m_build = new NavMeshBuildSettings { agentHeight = height, agentRadius = radius, agentClimb = climb },
        });
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>What the player was shown, oldest first.</summary>
    public readonly List<string> m_shownMessages = new List<string>();

    private void Awake() => m_localPlayer = this;

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_shownMessages.Add(msg);
        Debug.Log("[" + type + "] " + msg);
    }
}
