// Stand-in for the game's shot classes (RayCastForward, ProjectileCollision, StickyObject, Explosion, SnakeAI): plain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Ray bullet mover: moves along transform.forward by speed each tick and raycasts from lastPosition.</summary>
public class RayCastForward : MonoBehaviour
{
    public float speed = 60f;
    private Vector3 lastPosition;

    internal float life = 3f;
    internal float gravity;          // downward pull (arrows)
    private bool started;
    private float age;
    private ProjectileCollision pc;

    private void Awake() { lastPosition = transform.position; }

    /// <summary>The first ray starts at from (the holder's hand), so a target between hand and muzzle is hit.</summary>
    internal void BeginAt(Vector3 from)
    {
        lastPosition = from;
        started = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!started) { started = true; lastPosition = transform.position; }
        float dt = Time.fixedDeltaTime;
        age += dt;
        if (age > life) { Destroy(gameObject); enabled = false; return; }
        if (pc == null) pc = GetComponent<ProjectileCollision>();
        Vector3 vel = transform.forward * speed;
        if (gravity > 0f)
        {
            vel += Vector3.down * gravity * dt;
            speed = vel.magnitude;
            if (speed > 0.01f) transform.rotation = Quaternion.LookRotation(vel.normalized, Vector3.up);
        }
        Vector3 end = transform.position + vel * dt;
        Vector3 from = lastPosition;
        Vector3 seg = end - from;
        float dist = seg.magnitude;
        if (dist > 1e-5f)
        {
            RaycastHit best = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(from, seg / dist, dist, ~0, QueryTriggerInteraction.Collide))
            {
                if (h.collider == null || !Hittable(h.collider)) continue;
                if (!found || h.distance < best.distance) { best = h; found = true; }
            }
            if (found)
            {
                transform.position = best.point;
                lastPosition = best.point;
                if (pc != null) pc.HitObject(best);
                else Destroy(gameObject);
                return;
            }
        }
        transform.position = end;
        lastPosition = end;
    }

    private bool Hittable(Collider c)
    {
        if (c.transform.root == transform.root) return false;
        Controller owner = pc != null ? pc.owner : null;
        if (owner != null && c.transform.root == owner.transform.root) return false;
        // Triggers only count when they are a held weapon (the shield).
        if (c.isTrigger && c.GetComponentInParent<Weapon>() == null) return false;
        return true;
    }
}

/// <summary>A shot's hit: damage, push, sound.</summary>
public class ProjectileCollision : MonoBehaviour
{
    public float damage = 25f;
    public float force = 3f;
    public AudioClip[] clips;      // played on players
    public AudioClip[] clips2;     // played on everything else
    public Controller owner;

    private bool done;

    /// <summary>The shot hits what the ray found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void HitObject(RaycastHit hit)
    {
        if (done) return;
        Vector3 dir = transform.forward;
        Collider col = hit.collider;
        Weapon shield = col != null ? col.GetComponentInParent<Weapon>() : null;
        BodyPart part = col != null ? col.GetComponentInParent<BodyPart>() : null;
        Controller victim = part != null ? part.transform.root.GetComponent<Controller>() : null;
        bool onPlayer = victim != null && !(shield != null && shield.blocksShots);

        AudioClip[] set = onPlayer ? clips : clips2;
        if (set == null || set.Length == 0) set = onPlayer ? clips2 : clips;
        if (set != null && set.Length > 0)
        {
            AudioClip clip = set[Random.Range(0, set.Length)];
            if (clip != null) Weapons.PlayAt(clip, hit.point);
            PlayParticles();
        }

        // force is in the game's units (thousands for a round); a thousand of it is one unit of push
        float push = force * 0.001f;
        if (shield != null && shield.blocksShots)
        {
            // The shield stops the shot.
            Controller holder = shield.transform.root.GetComponent<Controller>();
            if (holder != null) holder.Push(dir * push * 0.05f);
        }
        else if (victim != null && !part.isGun)
        {
            HealthHandler h = victim.GetComponent<HealthHandler>();
            if (h != null) h.TakeDamage(damage, owner, dir);
            victim.Push(dir * push * 0.3f);
        }
        else if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
        {
            hit.rigidbody.AddForceAtPosition(dir * push, hit.point, ForceMode.Impulse);
        }

        Explosion boom = GetComponent<Explosion>();
        if (boom != null) { done = true; boom.Boom(); return; }
        StickyObject sticky = GetComponent<StickyObject>();
        if (sticky != null && !(shield != null && shield.blocksShots))
        {
            done = true;
            sticky.Stick(hit.rigidbody, col != null ? col.transform : null, hit.point);
            return;
        }
        done = true;
        Destroy(gameObject);
    }

    /// <summary>The hit effect; plain here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayParticles()
    {
        particlesPlayed++;
    }

    internal int particlesPlayed;
}

/// <summary>A shot that sticks where it hits (arrows).</summary>
public class StickyObject : MonoBehaviour
{
    public float offset = 0.1f;
    public Transform stickObject;

    private Vector3 localPos;
    private Quaternion localRot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Stick(Rigidbody hitRig, Transform hitTransform, Vector3 point)
    {
        RayCastForward r = GetComponent<RayCastForward>();
        if (r != null) r.enabled = false;
        Rigidbody mine = GetComponent<Rigidbody>();
        if (mine != null) mine.isKinematic = true;
        transform.position = point + transform.forward * offset;
        stickObject = hitRig != null ? hitRig.transform : hitTransform;
        if (stickObject != null)
        {
            localPos = stickObject.InverseTransformPoint(transform.position);
            localRot = Quaternion.Inverse(stickObject.rotation) * transform.rotation;
        }
        Destroy(gameObject, 8f);
    }

    private void LateUpdate() { Follow(); }

    private void FixedUpdate() { Follow(); }

    private void Follow()
    {
        if (stickObject == null) return;
        transform.position = stickObject.TransformPoint(localPos);
        transform.rotation = stickObject.rotation * localRot;
    }
}

/// <summary>Explosions: the static call damages and pushes in a radius; as a component it is a shot's warhead.</summary>
public class Explosion : MonoBehaviour
{
    internal float radius = 3f;
    internal float damage = 60f;
    internal float force = 15f;
    internal float fuse;             // seconds; 0 = only on impact
    internal bool onImpact = true;
    private float age;
    private bool exploded;

    public static void Explode(Vector3 at, float radius, float damage, float force, Controller owner)
    {
        if (radius <= 0f) return;
        foreach (Controller c in Object.FindObjectsOfType<Controller>())
        {
            if (c == null) continue;
            float best = float.MaxValue;
            foreach (BodyPart p in c.parts)
                if (p != null) best = Mathf.Min(best, (p.transform.position - at).magnitude);
            if (best > radius) continue;
            float k = 1f - 0.5f * best / radius;
            Vector3 dir = c.TorsoPosition - at;
            dir.x = 0f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
            dir = (dir + Vector3.up * 0.4f).normalized;
            HealthHandler h = c.GetComponent<HealthHandler>();
            if (h != null) h.TakeDamage(damage * k, owner, dir);
            c.Push(dir * force * k);
        }
        List<Rigidbody> done = new List<Rigidbody>();
        foreach (Collider col in Physics.OverlapSphere(at, radius))
        {
            Rigidbody r = col.attachedRigidbody;
            if (r == null || r.isKinematic || done.Contains(r) || r.GetComponent<BodyPart>() != null) continue;
            done.Add(r);
            Vector3 d = r.position - at;
            float k = 1f - 0.5f * Mathf.Clamp01(d.magnitude / radius);
            d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.up;
            r.AddForce(d * force * k, ForceMode.VelocityChange);
        }
    }

    private void Update()
    {
        if (exploded || fuse <= 0f) return;
        age += Time.deltaTime;
        if (age >= fuse) Boom();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (onImpact && !exploded) Boom();
    }

    internal void Boom()
    {
        if (exploded) return;
        exploded = true;
        ProjectileCollision pc = GetComponent<ProjectileCollision>();
        Explode(transform.position, radius, damage, force, pc != null ? pc.owner : null);
        Destroy(gameObject);
    }
}

/// <summary>A snake that hunts the nearest living player in ControllerHandler.players and bites.</summary>
public class SnakeAI : MonoBehaviour
{
    internal float speed = 4f;
    internal float biteDamage = 10f;
    internal float life = 12f;
    private float age;
    private float lastBite = -10f;
    private Rigidbody rb;

    private void Awake() { rb = GetComponent<Rigidbody>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        age += Time.deltaTime;
        if (age > life) { Destroy(gameObject); return; }
        if (age < 0.3f) return;
        ControllerHandler handler = ControllerHandler.Instance;
        if (handler == null) return;
        Controller target = null; float best = float.MaxValue;
        foreach (Controller c in handler.players)
        {
            if (c == null || c.IsDeadNow) continue;
            float d = (c.TorsoPosition - transform.position).magnitude;
            if (d < best) { best = d; target = c; }
        }
        if (target == null) return;
        Vector3 to = target.TorsoPosition - transform.position;
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (rb != null && !rb.isKinematic)
        {
            Vector3 v = rb.velocity;
            v.z = Mathf.MoveTowards(v.z, Mathf.Sign(to.z) * speed, 20f * Time.deltaTime);
            v.x = 0f;
            rb.velocity = v;
        }
        if (Mathf.Abs(to.z) < 0.7f && Mathf.Abs(to.y) < 2f && Time.time - lastBite > 0.6f)
        {
            lastBite = Time.time;
            ProjectileCollision pc = GetComponent<ProjectileCollision>();
            HealthHandler h = target.GetComponent<HealthHandler>();
            if (h != null) h.TakeDamage(biteDamage, pc != null ? pc.owner : null, to.normalized);
        }
    }
}
