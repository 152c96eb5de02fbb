// Stand-in for the game's weapon classes (Weapon, WeaponPickUp, PunchForce, BowHandler, SetLinePositions): plain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A held weapon (child of the player's Weapons object).</summary>
public class Weapon : MonoBehaviour
{
    public AudioClip[] clips;
    public GameObject projectile;
    public float cd = 0.3f;
    public float maxChargeTime;
    public float currentCharge;
    public float swingForceMultiplier = 1f;
    public float movementMultiplier = 1f;
    public float recoil;
    public float torsoRecoil;
    public float reloadTime = 1f;
    public bool shootAllBullets;
    public int shotsBeforeReload = 10;

    internal int bulletsPerShot = 1;
    internal float spread;            // degrees either side
    internal float launchSpeed = 15f; // for rigidbody shots (grenades, balls)
    internal bool blocksShots;        // the shield
    internal Fighting holder;

    private Vector3 pendingPosition;
    private Vector3 pendingDirection;

    internal Transform HandPosition { get { return transform.Find("handPosition"); } }

    internal Transform Muzzle { get { return transform.Find("Muzzle"); } }

    internal const float HeldMass = 1e4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        currentCharge = 0f;
        holder = transform.root.GetComponent<Fighting>();
        Rigidbody rb = GetComponent<Rigidbody>();
        // Held: a free body in rotation only, which the arm turns back to the aim (Fighting.SteerWeapon). The hand holds
        // its place (no gravity, position frozen, re-posed by Fighting.PoseWeapon), and it is heavy against what it
        // touches, so contacts and joints treat it as the fixed (kinematic) body it was: it is never pushed, and
        // what it meets is moved exactly as before.
        if (rb != null && holder != null)
        {
            rb.isKinematic = false;
            rb.useGravity = false;
            rb.constraints = RigidbodyConstraints.FreezePosition;
            rb.mass = HeldMass;
            rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>Fires one shot (all its pellets). position/direction override the muzzle and aim when not zero.</summary>
    public bool Shoot(Fighting.ProjectilePackageDelegate package, bool isLocal, Vector3 position, Vector3 direction, ushort syncIndex)
    {
        if (projectile == null) return false;
        pendingPosition = position;
        pendingDirection = direction;
        ActuallyShoot();
        pendingPosition = default(Vector3);
        pendingDirection = default(Vector3);
        if (package != null) package(position, direction, syncIndex);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ActuallyShoot()
    {
        if (projectile == null) return;
        if (holder == null) holder = transform.root.GetComponent<Fighting>();
        Transform m = Muzzle;
        Vector3 origin = pendingPosition != Vector3.zero ? pendingPosition : (m != null ? m.position : transform.position);
        Vector3 dir = pendingDirection != Vector3.zero ? pendingDirection.normalized
            : (holder != null ? holder.Aim : transform.forward);
        float charge = maxChargeTime > 0f ? Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(currentCharge / maxChargeTime)) : 1f;
        int n = Mathf.Max(1, bulletsPerShot);
        for (int k = 0; k < n; k++)
        {
            Vector3 d = dir;
            if (spread > 0f)
            {
                Vector3 axis = Vector3.Cross(Vector3.up, dir);
                if (axis.sqrMagnitude < 1e-4f) axis = Vector3.right;
                float a = n > 1 ? Mathf.Lerp(-spread, spread, (k + Random.value * 0.5f) / n) : Random.Range(-spread, spread);
                d = Quaternion.AngleAxis(a, axis.normalized) * dir;
            }
            GameObject b = SpawnBullet(origin, d);
            if (b != null && holder != null && (b.transform.position - origin).sqrMagnitude < 1e-4f)
            {
                RayCastForward rf = b.GetComponent<RayCastForward>();
                if (rf != null) rf.BeginAt(holder.HandPosition);
            }
            if (b != null && charge < 1f)
            {
                RayCastForward r = b.GetComponent<RayCastForward>();
                if (r != null) r.speed *= charge;
                foreach (ProjectileCollision pc in b.GetComponentsInChildren<ProjectileCollision>(true)) pc.damage *= charge;
            }
        }
        PlaySound(1f);
        Controller c = holder != null ? holder.GetComponent<Controller>() : null;
        // torsoRecoil is a force (the game's units), applied over one physics step.
        if (c != null && torsoRecoil != 0f) c.Push(-dir * torsoRecoil * Time.fixedDeltaTime);
    }

    internal void PlaySound(float volume)
    {
        if (clips == null || clips.Length == 0) return;
        AudioClip clip = clips[Random.Range(0, clips.Length)];
        if (clip != null) Weapons.PlayAt(clip, transform.position, Mathf.Max(0.1f, volume));
    }

    /// <summary>Spawns one bullet of this weapon's projectile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnBullet(Vector3 position, Vector3 direction)
    {
        if (projectile == null) return null;
        if (direction.sqrMagnitude < 1e-6f) direction = transform.forward;
        direction.x = 0f;
        direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
        GameObject b = Object.Instantiate(projectile, position, Quaternion.LookRotation(direction, Vector3.up));
        b.name = projectile.name;
        if (!b.activeSelf) b.SetActive(true);
        if (holder == null) holder = transform.root.GetComponent<Fighting>();
        Controller owner = holder != null ? holder.GetComponent<Controller>() : null;
        foreach (ProjectileCollision pc in b.GetComponentsInChildren<ProjectileCollision>(true)) pc.owner = owner;
        if (b.GetComponent<RayCastForward>() == null)
        {
            Rigidbody rb = b.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.velocity = direction * launchSpeed + (owner != null ? owner.BodyVelocity * 0.5f : Vector3.zero);
                if (owner != null)
                    foreach (Collider mine in b.GetComponentsInChildren<Collider>())
                        foreach (BodyPart p in owner.parts)
                            foreach (Collider theirs in p.GetComponents<Collider>())
                                Physics.IgnoreCollision(mine, theirs, true);
            }
        }
        return b;
    }
}

/// <summary>A weapon lying in the level that a player takes up.</summary>
public class WeaponPickUp : MonoBehaviour
{
    public int id;
    public float upForce;

    internal Controller thrower;
    internal float thrownAt = -10f;
    internal bool hurts;
    internal bool taken;
    private Rigidbody rb;

    private void Awake() { rb = GetComponent<Rigidbody>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = false;
    }

    /// <summary>Sends the pickup off with velocity; d is the thrower.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw(Vector3 velocity, Controller d)
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        thrower = d;
        thrownAt = Time.time;
        hurts = velocity.magnitude > 8f;
        if (rb != null)
        {
            rb.isKinematic = false;
            rb.velocity = velocity;
            rb.angularVelocity = new Vector3(velocity.magnitude > 8f ? 10f : 0f, 0f, 0f);
            if (d != null)
                foreach (Collider mine in GetComponentsInChildren<Collider>())
                    foreach (BodyPart p in d.parts)
                        foreach (Collider theirs in p.GetComponents<Collider>())
                            Physics.IgnoreCollision(mine, theirs, true);
        }
    }

    private void FixedUpdate()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (rb != null && upForce > 0f && !rb.isKinematic) rb.AddForce(Vector3.up * upForce, ForceMode.Acceleration);
    }

    /// <summary>A thrown weapon hurts the first other player it hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (!hurts) return;
        BodyPart part = collision.rigidbody != null ? collision.rigidbody.GetComponent<BodyPart>() : null;
        Controller victim = part != null && !part.isGun ? part.transform.root.GetComponent<Controller>() : null;
        hurts = false;
        if (victim == null || victim == thrower) return;
        HealthHandler h = victim.GetComponent<HealthHandler>();
        Vector3 v = rb != null ? rb.velocity : Vector3.zero;
        if (h != null) h.TakeDamage(15f, thrower, v.normalized);
        victim.Push(v.normalized * 3f);
    }
}

/// <summary>The melee hit of a weapon: during a swing it hits players within reach.</summary>
public class PunchForce : MonoBehaviour
{
    public float damageMultiplier = 1f;
    public float forceMultiplier = 1f;
    public AudioClip[] clips;
    public UnityEvent groundCollisionEvent = new UnityEvent();

    internal float reach = 1.5f;
    internal const float BaseDamage = 20f;
    internal const float BasePush = 5f;

    private bool swinging;
    private bool hitGround;
    private readonly List<Controller> hitThisSwing = new List<Controller>();
    private readonly List<Rigidbody> pushedThisSwing = new List<Rigidbody>();

    internal void BeginSwing(Controller owner)
    {
        swinging = true;
        hitGround = false;
        hitThisSwing.Clear();
        pushedThisSwing.Clear();
    }

    internal void EndSwing() { swinging = false; }

    /// <summary>One tick of a swing: checks players along the blade from the hand.</summary>
    internal void SwingStep(Controller owner, Vector3 hand, Vector3 dir, float progress)
    {
        if (!swinging) return;
        Vector3 tip = hand + dir * reach;
        foreach (Controller c in Object.FindObjectsOfType<Controller>())
        {
            if (c == null || c == owner || hitThisSwing.Contains(c) || c.IsDeadNow) continue;
            BodyPart best = null; float bestD = float.MaxValue; Vector3 bestPoint = Vector3.zero;
            foreach (BodyPart p in c.parts)
            {
                if (p == null || p.isGun) continue;
                Vector3 q = ClosestOnSegment(hand, tip, p.transform.position);
                float d = (q - p.transform.position).magnitude;
                if (d < bestD) { bestD = d; best = p; bestPoint = q; }
            }
            if (best != null && bestD <= 0.45f)
            {
                hitThisSwing.Add(c);
                Vector3 push = new Vector3(0f, 0f, Mathf.Sign(c.TorsoPosition.z - hand.z));
                if (Mathf.Abs(dir.z) > 0.3f) push.z = Mathf.Sign(dir.z);
                push = (push + Vector3.up * 0.3f).normalized;
                HitPlayer(c, best, bestPoint, push);
            }
        }
        // Props within reach are knocked once per swing.
        foreach (Collider col in Physics.OverlapSphere(tip, 0.35f))
        {
            Rigidbody r = col.attachedRigidbody;
            if (r == null || r.isKinematic || pushedThisSwing.Contains(r) || r.GetComponent<BodyPart>() != null) continue;
            if (r.transform.root == transform.root) continue;
            pushedThisSwing.Add(r);
            r.AddForce(dir * BasePush * forceMultiplier, ForceMode.VelocityChange);
        }
        if (!hitGround)
        {
            RaycastHit g;
            if (Physics.Raycast(hand, dir, out g, reach + 0.3f, ~(0xF << 8), QueryTriggerInteraction.Ignore)
                && g.normal.y > 0.5f && g.collider.GetComponentInParent<Controller>() == null)
            {
                hitGround = true;
                if (groundCollisionEvent != null) groundCollisionEvent.Invoke();
            }
        }
    }

    private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return a + ab * t;
    }

    /// <summary>One melee hit on a player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitPlayer(Controller victim, BodyPart part, Vector3 point, Vector3 direction)
    {
        if (victim == null) return;
        Controller owner = transform.root.GetComponent<Controller>();
        HealthHandler h = victim.GetComponent<HealthHandler>();
        BlockHandler block = victim.GetComponent<BlockHandler>();
        bool blocked = block != null && block.isBlocking && direction.z * victim.facing < 0f;
        if (h != null) h.TakeDamage(BaseDamage * damageMultiplier, owner, direction);
        if (!blocked) victim.Push(direction * BasePush * forceMultiplier);
        if (clips != null && clips.Length > 0)
        {
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            if (clip != null) Weapons.PlayAt(clip, point);
        }
    }
}

/// <summary>Marks the bow among the held weapons.</summary>
public class BowHandler : MonoBehaviour
{
}

/// <summary>Keeps line points on their targets (the bow string); plain here.</summary>
public class SetLinePositions : MonoBehaviour
{
}
