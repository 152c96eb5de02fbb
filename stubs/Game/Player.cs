// Stand-in for the game's player classes (Controller, ControllerHandler, CharacterInformation, HealthHandler, BlockHandler, RigidbodySettings, DragHandler, BodyPart, Torso): plain ragdoll kept upright by forces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A limb of a player's ragdoll (or, with isGun, a held weapon's body).</summary>
public class BodyPart : MonoBehaviour
{
    public bool isGun;
    internal Vector3 restOffset;      // from the torso, facing +z
    internal Rigidbody rig;

    private void Awake() { rig = GetComponent<Rigidbody>(); }
}

/// <summary>Marks the torso limb.</summary>
public class Torso : MonoBehaviour
{
}

/// <summary>Timers and the dead flag of a player.</summary>
public class CharacterInformation : MonoBehaviour
{
    public float sinceGrounded;
    public float sinceJumped = 10f;
    public float sinceFallen = 10f;
    public bool isDead;
    internal bool isGrounded;
}

/// <summary>Sets a limb's drag; it eases back to its normal drag.</summary>
public class DragHandler : MonoBehaviour
{
    internal float normalDrag;
    private Rigidbody rig;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        if (rig != null) normalDrag = rig.drag;
    }

    public void setDragNow(float drag)
    {
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (rig != null) rig.drag = drag;
    }

    private void FixedUpdate()
    {
        if (rig != null) rig.drag = Mathf.MoveTowards(rig.drag, normalDrag, Time.fixedDeltaTime * 0.5f);
    }
}

/// <summary>The player's limb settings.</summary>
public class RigidbodySettings : MonoBehaviour
{
    public DragHandler[] dragHandlers;

    private void Awake() { dragHandlers = GetComponentsInChildren<DragHandler>(); }
}

/// <summary>Blocking: true while the Block button is held.</summary>
public class BlockHandler : MonoBehaviour
{
    public bool isBlocking;
    internal float lastBlock = -10f;
    private Controller controller;

    private void Awake() { controller = GetComponent<Controller>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (controller == null) controller = GetComponent<Controller>();
        isBlocking = controller != null && !controller.IsDeadNow && controller.PlayerActions != null
                     && controller.PlayerActions.Block.IsPressed;
    }

    /// <summary>The block response: the blocker is nudged back and the block is recorded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoBlock()
    {
        lastBlock = Time.time;
        if (controller == null) controller = GetComponent<Controller>();
        if (controller != null) controller.Push(new Vector3(0f, 0.5f, -controller.facing * 1.5f));
    }
}

/// <summary>Health of a player; 0 kills.</summary>
public class HealthHandler : MonoBehaviour
{
    public float health = 100f;
    public float bossHealthZ;
    private Controller controller;
    private CharacterInformation info;

    private void Awake()
    {
        controller = GetComponent<Controller>();
        info = GetComponent<CharacterInformation>();
    }

    /// <summary>The game's damage call. Scaled by the match HP option (100 = as given).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Controller damager, Vector3 direction)
    {
        if (info == null) info = GetComponent<CharacterInformation>();
        if (controller == null) controller = GetComponent<Controller>();
        if (info != null && info.isDead) return;
        if (damage <= 0f) return;
        BlockHandler block = GetComponent<BlockHandler>();
        if (block != null && block.isBlocking && controller != null && damager != controller
            && direction.z * controller.facing < 0f)
        {
            block.DoBlock();
            return;
        }
        health -= damage * 100f / Mathf.Max(1, OptionsHolder.HP);
        if (health <= 0f)
        {
            health = 0f;
            Die();
        }
    }

    /// <summary>The player goes limp; the dead keep their weapon in hand.</summary>
    private void Die()
    {
        if (info != null) { info.isDead = true; info.sinceFallen = 0f; }
    }

    private void Update()
    {
        // Health written down to 0 from outside still kills.
        if (health <= 0f && info != null && !info.isDead) { health = 0f; Die(); }
    }
}

/// <summary>The player root: input, movement, jumping and the upright ragdoll.</summary>
public class Controller : MonoBehaviour
{
    public int playerID;
    public PlayerActions PlayerActions;

    internal float facing = 1f;                 // +1 faces +z, -1 faces -z
    internal List<BodyPart> parts = new List<BodyPart>();
    internal Rigidbody torso;
    internal Transform hand;
    internal Transform aim;
    private CharacterInformation info;
    private Fighting fighting;

    internal const float StandHeight = 1.36f;   // torso centre above the ground (the feet 0.01 over it)
    internal const float MoveSpeed = 6f;

    internal bool IsDeadNow { get { if (info == null) info = GetComponent<CharacterInformation>(); return info != null && info.isDead; } }

    private void Awake() { Collect(); }

    internal void Collect()
    {
        parts.Clear();
        foreach (BodyPart p in GetComponentsInChildren<BodyPart>(true))
        {
            if (p.isGun || p.GetComponentInParent<Weapon>() != null) continue;
            if (p.rig == null) p.rig = p.GetComponent<Rigidbody>();
            if (p.rig != null) parts.Add(p);
        }
        Torso t = GetComponentInChildren<Torso>(true);
        torso = t != null ? t.GetComponent<Rigidbody>() : null;
        Transform h = transform.Find("HandRight");
        hand = h;
        aim = transform.Find("AimPosition");
        info = GetComponent<CharacterInformation>();
        fighting = GetComponent<Fighting>();
        // Own limbs never collide with each other.
        List<Collider> cols = new List<Collider>();
        foreach (BodyPart p in parts) cols.AddRange(p.GetComponents<Collider>());
        for (int i = 0; i < cols.Count; i++)
            for (int j = i + 1; j < cols.Count; j++)
                Physics.IgnoreCollision(cols[i], cols[j], true);
    }

    internal Vector3 AimDirection
    {
        get { return aim != null ? aim.forward : new Vector3(0f, 0f, facing); }
    }

    internal Vector3 TorsoPosition { get { return torso != null ? torso.position : transform.position; } }

    /// <summary>Mass-weighted velocity of the whole body.</summary>
    internal Vector3 BodyVelocity
    {
        get
        {
            Vector3 sum = Vector3.zero; float m = 0f;
            foreach (BodyPart p in parts)
            {
                if (p == null || p.rig == null) continue;
                sum += p.rig.velocity * p.rig.mass; m += p.rig.mass;
            }
            return m > 0f ? sum / m : Vector3.zero;
        }
    }

    /// <summary>Changes the whole body's velocity.</summary>
    internal void Push(Vector3 velocityChange)
    {
        foreach (BodyPart p in parts)
            if (p != null && p.rig != null && !p.rig.isKinematic) p.rig.velocity += velocityChange;
    }

    /// <summary>Jumps when grounded, or always with force.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool doubleJump, bool force)
    {
        if (IsDeadNow) return;
        if (info == null) info = GetComponent<CharacterInformation>();
        if (!force && info != null && info.sinceGrounded > 0.1f) return;
        Vector3 v = BodyVelocity;
        Push(new Vector3(0f, 7.5f - v.y, 0f));
        if (info != null) { info.sinceJumped = 0f; info.sinceGrounded = 0.2f; info.isGrounded = false; }
    }

    private void Update()
    {
        if (info == null) info = GetComponent<CharacterInformation>();
        if (info != null)
        {
            info.sinceJumped += Time.deltaTime;
            info.sinceFallen += Time.deltaTime;
        }
        if (IsDeadNow || PlayerActions == null) return;
        if (Mathf.Abs(PlayerActions.Movement.X) > 0.2f) facing = Mathf.Sign(PlayerActions.Movement.X);
        if (Mathf.Abs(PlayerActions.Aim.X) > 0.3f) facing = Mathf.Sign(PlayerActions.Aim.X);
        if (PlayerActions.Jump.WasPressed) Jump(false, false);
        UpdateAim();
    }

    private void UpdateAim()
    {
        if (aim == null) return;
        aim.position = TorsoPosition;
        Vector3 d = new Vector3(0f, 0f, facing);
        if (PlayerActions != null)
        {
            Vector3 a = new Vector3(0f, PlayerActions.Aim.Y, PlayerActions.Aim.X);
            if (a.magnitude > 0.3f) d = a.normalized;
        }
        aim.rotation = Quaternion.LookRotation(d, Vector3.up);
    }

    private void FixedUpdate()
    {
        if (torso == null) Collect();
        if (torso == null) return;
        if (info == null) info = GetComponent<CharacterInformation>();
        if (fighting == null) fighting = GetComponent<Fighting>();
        float dt = Time.fixedDeltaTime;
        bool dead = IsDeadNow;

        // Ground under the torso, ignoring players (layers 8-11), triggers, the player's own things (a ball on a
        // chain under the root) and weapons lying about: a dropped weapon falling past the torso is no floor.
        // Nor is a surface whose collision with a leg is switched off (Physics.IgnoreCollision): it holds no one up.
        int mask = ~(0xF << 8);
        RaycastHit hit = default(RaycastHit);
        bool groundBelow = false;
        foreach (RaycastHit h in Physics.RaycastAll(torso.position, Vector3.down, StandHeight + 0.35f, mask, QueryTriggerInteraction.Ignore))
        {
            if (h.collider.transform.root == transform || h.collider.GetComponentInParent<WeaponPickUp>() != null || !StandsOn(h.collider)) continue;
            if (!groundBelow || h.distance < hit.distance) { hit = h; groundBelow = true; }
        }
        Vector3 v = BodyVelocity;
        // A player already airborne (sinceGrounded 0.3 s or more, also as set by thrust) and still rising is not
        // caught by the ground spring.
        bool grounded = groundBelow && v.y < 2.5f && (info == null || info.sinceJumped > 0.15f)
                        && (info == null || info.sinceGrounded < 0.3f || v.y <= 0f);
        if (info != null)
        {
            info.isGrounded = grounded;
            if (grounded) info.sinceGrounded = 0f; else info.sinceGrounded += dt;
        }

        if (dead)
        {
            // Limp: no standing force; only ground friction.
            foreach (BodyPart p in parts)
            {
                if (p == null || p.rig == null) continue;
                Vector3 pv = p.rig.velocity;
                if (groundBelow) { pv.z *= 0.9f; p.rig.velocity = pv; }
            }
            return;
        }

        // Horizontal: move toward the wanted speed.
        float wanted = 0f;
        if (PlayerActions != null && Mathf.Abs(PlayerActions.Movement.X) > 0.1f)
        {
            float mult = fighting != null ? fighting.movementMultiplier : 1f;
            if (fighting != null && fighting.weapon != null) mult *= fighting.weapon.movementMultiplier;
            wanted = Mathf.Clamp(PlayerActions.Movement.X, -1f, 1f) * MoveSpeed * mult;
        }
        float accel = (grounded ? 40f : 12f) * dt;
        v.z += Mathf.Clamp(wanted - v.z, -accel, accel);
        v.x = -torso.position.x * 10f;

        // Vertical: stand at StandHeight over the ground.
        bool standing = grounded;
        if (standing)
            v.y = Mathf.Clamp((hit.point.y + StandHeight - torso.position.y) * 10f, -8f, 8f);

        Vector3 t = torso.position;
        // A held (kinematic) limb holds the player: the body is drawn to its place beside it, not walked off.
        foreach (BodyPart p in parts)
        {
            if (p == null || p.rig == null || !p.rig.isKinematic) continue;
            Vector3 po = p.restOffset; po.z *= facing;
            v = (p.rig.position - po - t) * 10f;
            break;
        }
        Quaternion face = Quaternion.LookRotation(new Vector3(0f, 0f, facing), Vector3.up);
        foreach (BodyPart p in parts)
        {
            if (p == null || p.rig == null || p.rig.isKinematic) continue;
            Vector3 off = p.restOffset; off.z *= facing;
            Vector3 target = t + off;
            Vector3 pv = v + (target - p.rig.position) * 12f;
            if (standing && p.rig.useGravity) pv -= Physics.gravity * dt;
            p.rig.velocity = pv;
            p.rig.angularVelocity = Vector3.zero;
            p.rig.rotation = face;
        }
    }

    private bool StandsOn(Collider c)
    {
        foreach (BodyPart p in parts)
            if (p != null && p.name.StartsWith("Leg"))
                foreach (Collider own in p.GetComponents<Collider>())
                    if (Physics.GetIgnoreCollision(own, c)) return false;
        return true;
    }

    private void LateUpdate()
    {
        if (PlayerActions != null) PlayerActions.Commit();
    }
}

/// <summary>Holds the players and builds new ones.</summary>
public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public List<Controller> players = new List<Controller>();

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    private static readonly string[] PartNames = { "Torso", "Hip", "Head", "ArmLeft", "ArmRight", "HandRight", "LegLeft", "LegRight" };

    /// <summary>Builds a player standing with its feet at position (position is the feet point).</summary>
    public Controller SpawnPlayer(int playerID, Vector3 position, bool faceRight)
    {
        float f = faceRight ? 1f : -1f;
        GameObject root = new GameObject("Player" + (playerID + 1));
        root.transform.position = new Vector3(0f, position.y, position.z);
        Vector3 torsoAt = new Vector3(0f, position.y + Controller.StandHeight, position.z);
        foreach (string n in PartNames)
        {
            GameObject g = new GameObject(n);
            g.layer = playerID + 8;
            g.transform.SetParent(root.transform, false);
            Vector3 off; float mass;
            switch (n)
            {
                case "Torso": off = Vector3.zero; mass = 3f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.5f, 0.35f); break;
                case "Hip": off = new Vector3(0f, -0.35f, 0f); mass = 2f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.35f); break;
                case "Head": off = new Vector3(0f, 0.45f, 0f); mass = 1f;
                    g.AddComponent<SphereCollider>().radius = 0.2f; break;
                case "ArmLeft": off = new Vector3(0f, -0.05f, -0.3f); mass = 0.5f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.45f, 0.12f); break;
                case "ArmRight": off = new Vector3(0f, 0.05f, 0.3f); mass = 0.5f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.12f, 0.2f); break;
                case "HandRight": off = new Vector3(0f, 0.05f, 0.55f); mass = 0.3f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.12f, 0.12f); break;
                case "LegLeft": off = new Vector3(0f, -0.9f, -0.1f); mass = 1f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.9f, 0.12f); break;
                default: off = new Vector3(0f, -0.9f, 0.1f); mass = 1f;
                    g.AddComponent<BoxCollider>().size = new Vector3(0.15f, 0.9f, 0.12f); break;
            }
            Vector3 o = off; o.z *= f;
            g.transform.position = torsoAt + o;
            g.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, f), Vector3.up);
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = 0f;
            rb.freezeRotation = true;
            BodyPart bp = g.AddComponent<BodyPart>();
            bp.restOffset = off;
            bp.rig = rb;
            g.AddComponent<DragHandler>();
            if (n == "Torso") g.AddComponent<Torso>();
            // The stick figure's stroke along the limb (local space).
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.widthMultiplier = 0.1f;
            lr.positionCount = 2;
            bool ball = n == "Head" || n == "HandRight";
            float half = ball ? 0.1f : (n.StartsWith("Leg") ? 0.45f : (n == "Torso" ? 0.25f : 0.1f));
            lr.SetPosition(0, new Vector3(0f, -half, 0f));
            lr.SetPosition(1, new Vector3(0f, half, 0f));
        }

        GameObject weapons = new GameObject("Weapons");
        weapons.transform.SetParent(root.transform, false);
        weapons.AddComponent<Weapons>();
        for (int i = 0; i < Weapons.Held.Count; i++) Weapons.AddHeldCopy(weapons.transform, i);

        GameObject aim = new GameObject("AimPosition");
        aim.transform.SetParent(root.transform, false);
        aim.transform.position = torsoAt;
        aim.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, f), Vector3.up);

        root.AddComponent<CharacterInformation>();
        Controller c = root.AddComponent<Controller>();
        c.playerID = playerID;
        c.facing = f;
        c.PlayerActions = new PlayerActions();
        root.AddComponent<Fighting>();
        root.AddComponent<HealthHandler>();
        root.AddComponent<BlockHandler>();
        root.AddComponent<RigidbodySettings>();
        c.Collect();
        players.Add(c);
        return c;
    }
}
