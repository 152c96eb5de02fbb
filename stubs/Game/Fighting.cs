// Stand-in for the game's Fighting class: plain; holds one weapon, attacks, throws and picks up.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The player's weapon handling.</summary>
public class Fighting : MonoBehaviour
{
    public delegate void ProjectilePackageDelegate(Vector3 position, Vector3 direction, ushort syncIndex);

    public Weapon weapon;
    public float counter = 10f;
    public float movementMultiplier = 1f;

    private int bulletsLeft;
    private Transform aimPosition;
    private bool isSwingingAtAll;
    private bool windingUp;

    internal int weaponIndex = -1;
    private float swingTime;
    private int burst, fired;
    private float reloadedAt;
    private Controller controller;
    private Transform weaponsRoot;

    internal const float SwingDuration = 0.3f;

    private void Awake()
    {
        controller = GetComponent<Controller>();
        aimPosition = transform.Find("AimPosition");
        weaponsRoot = transform.Find("Weapons");
    }

    private Controller Ctrl { get { if (controller == null) controller = GetComponent<Controller>(); return controller; } }

    private Transform WeaponsRoot
    {
        get
        {
            if (weaponsRoot == null) weaponsRoot = transform.Find("Weapons");
            return weaponsRoot;
        }
    }

    internal Vector3 Aim { get { return aimPosition != null ? aimPosition.forward : Ctrl.AimDirection; } }

    internal Vector3 HandPosition
    {
        get { Controller c = Ctrl; return c != null && c.hand != null ? c.hand.position : transform.position; }
    }

    private bool Dead { get { Controller c = Ctrl; return c != null && c.IsDeadNow; } }

    private void Update()
    {
        counter += Time.deltaTime;
        PoseWeapon();
        if (burst > 0 && weapon != null && bulletsLeft > 0 && counter >= weapon.cd) { burst--; counter = 0f; FireOne(); }
        Controller c = Ctrl;
        if (Dead || c == null || c.PlayerActions == null) return;
        PlayerActions input = c.PlayerActions;
        if (weapon != null && input.Throw.WasPressed) { ThrowWeapon(false); return; }
        if (weapon == null) { windingUp = false; return; }

        if (weapon.maxChargeTime > 0f)
        {
            // Charge weapons: charge while held, fire on release.
            if (input.Attack.IsPressed && counter >= weapon.cd)
            {
                windingUp = true;
                weapon.currentCharge = Mathf.Min(weapon.maxChargeTime, weapon.currentCharge + Time.deltaTime);
            }
            else if (windingUp && !input.Attack.IsPressed)
            {
                windingUp = false;
                Attack();
                if (weapon != null) weapon.currentCharge = 0f;
            }
        }
        else if (input.Attack.IsPressed && counter >= weapon.cd)
        {
            Attack();
        }
    }

    /// <summary>One attack: a gun shoots, a melee weapon swings; an empty gun is thrown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack()
    {
        if (weapon == null || Dead) return;
        if (weapon.projectile != null)
        {
            if (bulletsLeft <= 0) { ThrowWeapon(false); return; }
            if (burst > 0 || Time.time < reloadedAt) return;
            counter = 0f;
            // A burst weapon fires its whole magazine on one pull, the rounds cd apart (see Update).
            if (weapon.shootAllBullets) burst = Mathf.Min(bulletsLeft, weapon.shotsBeforeReload) - 1;
            FireOne();
        }
        else
        {
            counter = 0f;
            isSwingingAtAll = true;
            swingTime = 0f;
            weapon.PlaySound(Mathf.Clamp(weapon.currentCharge, 0f, 1f));
            PunchForce pf = weapon.GetComponent<PunchForce>();
            if (pf != null) pf.BeginSwing(Ctrl);
        }
    }

    // One round; after a magazine of shotsBeforeReload rounds the next waits reloadTime.
    private void FireOne()
    {
        PoseWeapon(true);   // a shot leaves along the aim, whatever the wobble
        weapon.Shoot(null, true, default(Vector3), default(Vector3), ushort.MaxValue);
        bulletsLeft--;
        if (weapon != null && ++fired >= weapon.shotsBeforeReload && bulletsLeft > 0)
        {
            fired = 0;
            burst = 0;
            reloadedAt = Time.time + weapon.reloadTime;
        }
    }

    private void FixedUpdate()
    {
        if (isSwingingAtAll)
        {
            PunchForce pf = weapon != null ? weapon.GetComponent<PunchForce>() : null;
            // The blade sweeps every angle between two ticks: a fast swing is checked every 10 degrees or less.
            float start = swingTime;
            int steps = Mathf.Max(1, Mathf.CeilToInt((SwingTo - SwingFrom) * SwingSpeed * Time.fixedDeltaTime / SwingDuration / 10f));
            for (int i = 1; i <= steps; i++)
            {
                swingTime = start + Time.fixedDeltaTime * i / steps;
                if (pf != null) pf.SwingStep(Ctrl, HandPosition, SwingDirection(), swingTime / SwingDuration);
            }
            if (swingTime >= SwingDuration || weapon == null)
            {
                isSwingingAtAll = false;
                if (pf != null) pf.EndSwing();
                // The arm brings the weapon back to the aim; the follow-through is left as a little spin.
                PoseWeapon(true);
                Rigidbody wr = weapon != null ? weapon.GetComponent<Rigidbody>() : null;
                if (wr != null && !wr.isKinematic) wr.angularVelocity = Vector3.Cross(Vector3.up, Aim).normalized * FollowThrough;
            }
        }
        if (weapon == null && !Dead) TouchPickups();
        SteerWeapon();
    }

    private Quaternion carried = Quaternion.identity;

    /// <summary>The arm turns the weapon with the aim; only the wobble about it is left to the spring.</summary>
    private void CarryWithAim()
    {
        Quaternion now = Quaternion.LookRotation(Aim, Vector3.up);
        if (Mathf.Abs(Quaternion.Dot(now, carried)) < 0.9999999f)
            weapon.transform.rotation = Quaternion.Normalize(now * Quaternion.Inverse(carried) * weapon.transform.rotation);
        carried = now;
    }

    internal const float HoldStiffness = 900f, HoldDamping = 6f, FollowThrough = 2f;

    /// <summary>The arm turns the held weapon back to the aim: a stiff spring on its spin (the engine turns it),
    /// lightly damped, so a knock leaves a short wobble. A swing is posed outright.</summary>
    private void SteerWeapon()
    {
        Rigidbody rb = weapon != null ? weapon.GetComponent<Rigidbody>() : null;
        if (rb == null || rb.isKinematic) return;
        if (isSwingingAtAll) { rb.angularVelocity = Vector3.zero; return; }
        CarryWithAim();
        float dt = Time.fixedDeltaTime;
        Quaternion err = Quaternion.LookRotation(Aim, Vector3.up) * Quaternion.Inverse(weapon.transform.rotation);
        float ang; Vector3 axis;
        err.ToAngleAxis(out ang, out axis);
        Vector3 w = rb.angularVelocity;
        if (Mathf.Abs(ang) > 1e-3f) w += axis.normalized * (ang * Mathf.Deg2Rad * HoldStiffness * dt);
        rb.angularVelocity = w * (1f - HoldDamping * dt);
    }

    private const float SwingFrom = -60f, SwingTo = 75f;

    // How many times faster than SwingDuration the weapon sweeps its arc.
    private float SwingSpeed => weapon != null ? Mathf.Max(0.2f, weapon.swingForceMultiplier) : 1f;

    /// <summary>The swing sweeps from 60° above the aim to 75° below it.</summary>
    internal Vector3 SwingDirection()
    {
        Vector3 a = Aim;
        if (!isSwingingAtAll) return a;
        float k = Mathf.Clamp01(swingTime / SwingDuration * SwingSpeed);
        float ang = Mathf.Lerp(SwingFrom, SwingTo, k);
        Vector3 right = Vector3.Cross(Vector3.up, a);
        if (right.sqrMagnitude < 1e-4f) right = Vector3.right;
        return (Quaternion.AngleAxis(ang, right.normalized) * a).normalized;
    }

    private void TouchPickups()
    {
        Controller c = Ctrl;
        if (c == null) return;
        Vector3 at = c.TorsoPosition;
        foreach (WeaponPickUp p in Object.FindObjectsOfType<WeaponPickUp>())
        {
            if (p == null || p.taken) continue;
            if (p.thrower == c && Time.time - p.thrownAt < 0.5f) continue;
            if ((p.transform.position - at).magnitude > 1.2f) continue;
            if (p.id < 0 || p.id >= Weapons.Held.Count) continue;
            p.taken = true;
            PickUpWeapon(p.id, p.gameObject);
            return;
        }
    }

    private void LateUpdate() { PoseWeapon(); }

    /// <summary>The held weapon sits at the hand; it points along the swing, or (snap, or a kinematic body) the aim,
    /// else SteerWeapon turns it there.</summary>
    private void PoseWeapon(bool snap = false)
    {
        if (weapon == null) return;
        Vector3 d = SwingDirection();
        Transform w = weapon.transform;
        Rigidbody rb = weapon.GetComponent<Rigidbody>();
        bool free = rb != null && !rb.isKinematic;
        if (free) rb.velocity = Vector3.zero;
        if (snap || isSwingingAtAll || !free)
        {
            w.rotation = Quaternion.LookRotation(d, Vector3.up);
            if (free && snap) rb.angularVelocity = Vector3.zero;
            carried = Quaternion.LookRotation(Aim, Vector3.up);
        }
        else CarryWithAim();
        Transform grip = weapon.HandPosition;
        Vector3 gripOffset = grip != null ? grip.position - w.position : Vector3.zero;
        w.position = HandPosition - gripOffset;
    }

    /// <summary>Takes up weapon i; go is the pickup it came from (destroyed), or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpWeapon(int i, GameObject go)
    {
        if (Dead || i < 0 || i >= Weapons.Held.Count) return;
        if (weapon != null) Dissarm();
        SetWeapon(i);
        if (go != null)
        {
            WeaponPickUp p = go.GetComponent<WeaponPickUp>();
            if (p != null) p.taken = true;
            Rigidbody prb = go.GetComponent<Rigidbody>();
            if (prb != null) prb.isKinematic = true;
            foreach (Collider col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
            Destroy(go);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetWeapon(int i)
    {
        Transform root = WeaponsRoot;
        if (root == null) return;
        while (root.childCount <= i && root.childCount < Weapons.Held.Count) Weapons.AddHeldCopy(root, root.childCount);
        if (i >= root.childCount) return;
        for (int k = 0; k < root.childCount; k++)
            if (k != i && root.GetChild(k).gameObject.activeSelf) root.GetChild(k).gameObject.SetActive(false);
        GameObject held = root.GetChild(i).gameObject;
        Weapon w = held.GetComponent<Weapon>();
        weapon = w;
        weaponIndex = i;
        if (w != null)
        {
            w.holder = this;
            w.currentCharge = 0f;
            bulletsLeft = w.shotsBeforeReload;
        }
        burst = fired = 0;
        reloadedAt = 0f;
        counter = w != null ? w.cd : 0f;
        isSwingingAtAll = false; windingUp = false;
        PoseWeapon(true);
        held.SetActive(true);
        PoseWeapon(true);
    }

    /// <summary>Lets go of the weapon: thrown along the aim, or just dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowWeapon(bool justDrop)
    {
        if (weapon == null) return;
        LeaveWeapon(!justDrop);
    }

    /// <summary>Drops the weapon at the hand as a pickup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropWeapon()
    {
        if (weapon == null) return;
        LeaveWeapon(false);
    }

    private void LeaveWeapon(bool thrown)
    {
        int idx = weaponIndex;
        Vector3 at = weapon != null ? weapon.transform.position : HandPosition;
        Quaternion rot = weapon != null ? weapon.transform.rotation : Quaternion.identity;
        Dissarm();
        if (idx < 0 || idx >= Weapons.Pickups.Count || Weapons.Pickups[idx] == null) return;
        GameObject go = Object.Instantiate(Weapons.Pickups[idx], at, rot);
        go.name = Weapons.Pickups[idx].name;
        go.SetActive(true);
        WeaponPickUp p = go.GetComponent<WeaponPickUp>();
        Controller c = Ctrl;
        Vector3 v = c != null ? c.BodyVelocity : Vector3.zero;
        if (thrown) v = Aim * 18f + Vector3.up * 2f;
        if (p != null) p.Throw(v, c);
        else { Rigidbody rb = go.GetComponent<Rigidbody>(); if (rb != null) rb.velocity = v; }
        if (p != null && !thrown) p.hurts = false;
    }

    /// <summary>Removes the held weapon, leaving no pickup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dissarm()
    {
        if (weapon != null)
        {
            PunchForce pf = weapon.GetComponent<PunchForce>();
            if (pf != null) pf.EndSwing();
            weapon.currentCharge = 0f;
            weapon.gameObject.SetActive(false);
        }
        weapon = null;
        weaponIndex = -1;
        bulletsLeft = 0;
        isSwingingAtAll = false;
        windingUp = false;
    }
}
