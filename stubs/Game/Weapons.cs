// Stand-in for the game's Weapons class and its vanilla weapon assets: plain prefabs built in code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Parent of a player's held weapon objects (child index == weapon index); the statics list the
/// game's weapon prefabs by index.</summary>
public class Weapons : MonoBehaviour
{
    public static readonly List<GameObject> Held = new List<GameObject>();
    public static readonly List<GameObject> Pickups = new List<GameObject>();

    private static bool built;
    internal static Material weaponMaterial;
    // The pickups' physic material: a dropped weapon bounces off the floor.
    private static readonly PhysicMaterial bouncy = new PhysicMaterial("Bouncy") { bounciness = 0.6f, bounceCombine = PhysicMaterialCombine.Maximum };

    private enum Kind { Gun, Melee, Thrown }

    /// <summary>Fills Held and Pickups with the vanilla weapons (once), and makes the level crate prefab.</summary>
    public static void BuildVanilla()
    {
        if (built) return;
        built = true;
        try
        {
            Shader s = Shader.Find("Standard");
            weaponMaterial = new Material(s);
            weaponMaterial.name = "WeaponMaterial";
        }
        catch (System.Exception) { weaponMaterial = null; }

        //   index name            kind        cd     ammo dmg   pellets spread speed  force
        Gun(0, "Pistol", 0.25f, 12, 25f, 1, 1f, 60f, 3f);
        Melee(1, "Sword", 0.4f, 1.75f, 1.2f, 1.2f);
        Gun(2, "Shotgun", 0.7f, 5, 12f, 5, 9f, 55f, 3f);
        Gun(3, "Rifle", 0.45f, 10, 14f, 1, 0.5f, 70f, 4f);
        Gun(4, "Uzi", 0.08f, 30, 12f, 1, 4f, 60f, 2f);
        GameObject sniper = Gun(5, "Sniper", 1.2f, 4, 80f, 1, 0f, 120f, 8f);
        Child(sniper, "LaserSight", new Vector3(0f, 0.05f, 0.9f));
        Melee(6, "Bat", 0.5f, 1.25f, 2f, 1.1f);
        Melee(7, "Katana", 0.35f, 2f, 1f, 1.3f);
        GameObject shield = Melee(8, "Shield", 0.6f, 0.5f, 2f, 0.5f);
        shield.GetComponent<Weapon>().blocksShots = true;
        shield.GetComponent<BoxCollider>().size = new Vector3(0.1f, 1.0f, 0.2f);
        shield.GetComponent<BoxCollider>().center = new Vector3(0f, 0f, 0.3f);
        Gun(9, "Revolver", 0.45f, 6, 45f, 1, 0.5f, 65f, 5f);
        Gun(10, "Minigun", 0.05f, 100, 8f, 1, 5f, 60f, 1.5f).GetComponent<Weapon>().movementMultiplier = 0.6f;
        GameObject rocket = Gun(11, "RocketLauncher", 1.5f, 2, 0f, 1, 0f, 25f, 0f);
        Warhead(rocket, 3f, 60f, 15f, 0f, true);
        GameObject gl = Thrown(12, "GrenadeLauncher", 0.8f, 4, 16f, 0.15f);
        Warhead(gl, 2.5f, 50f, 12f, 3f, true);
        GameObject bow = Gun(13, "Bow", 0.3f, 10, 40f, 1, 0f, 60f, 4f);
        Weapon bw = bow.GetComponent<Weapon>();
        bw.maxChargeTime = 1f;
        bow.AddComponent<BowHandler>();
        Child(bow, "String", new Vector3(0f, 0f, 0.1f)).AddComponent<SetLinePositions>();
        GameObject arrow = bw.projectile;
        arrow.AddComponent<StickyObject>();
        arrow.GetComponent<RayCastForward>().gravity = 4f;
        Melee(14, "SledgeHammer", 0.9f, 2.5f, 3f, 1.5f).GetComponent<Weapon>().movementMultiplier = 0.8f;
        GameObject flame = Gun(15, "Flamethrower", 0.05f, 120, 3f, 1, 6f, 14f, 0.5f);
        flame.GetComponent<Weapon>().projectile.GetComponent<RayCastForward>().life = 0.35f;
        Gun(16, "LaserRifle", 0.15f, 25, 20f, 1, 0f, 150f, 2f);
        Snake(17, "SnakeBall", 1f, 3);
        Gun(18, "Sawblade", 0.6f, 5, 50f, 1, 0f, 30f, 6f);
        Melee(19, "ZSpear", 0.6f, 2f, 1.5f, 1.7f);
        Warhead(Thrown(20, "Grenade", 0.8f, 3, 12f, 0.12f), 3f, 70f, 16f, 2f, false);
        Warhead(Thrown(21, "TimeBomb", 1f, 1, 8f, 0.2f), 4f, 90f, 20f, 4f, false);
        Warhead(Thrown(22, "Bomb", 1f, 2, 10f, 0.2f), 3.5f, 80f, 18f, 2.5f, false);
        Melee(23, "Madsplode", 0.5f, 1.5f, 1.5f, 0.9f);
        Melee(24, "Redbull", 0.4f, 0.5f, 1f, 0.6f);
        Gun(25, "SmallShotgun", 0.5f, 6, 12f, 3, 7f, 55f, 2f);
        // Its rounds stick where they hit, like arrows (Arsenal's enchanted bow is built on it).
        Gun(26, "AssaultRifle", 0.1f, 30, 12f, 1, 2.5f, 65f, 2f).GetComponent<Weapon>().projectile.AddComponent<StickyObject>();

        GameObject crate = new GameObject("Crate");
        Resources.MakeAsset(crate);
        Rigidbody crb = crate.AddComponent<Rigidbody>();
        crb.mass = 5f;
        crate.AddComponent<BoxCollider>().size = Vector3.one;
        crate.AddComponent<NetworkComponentTAG>();
        GameManager.CratePrefab = crate;
    }

    /// <summary>Puts an inactive copy of Held[i] under a player's Weapons object (an empty slot if missing).</summary>
    internal static GameObject AddHeldCopy(Transform weapons, int i)
    {
        GameObject prefab = i < Held.Count ? Held[i] : null;
        GameObject copy;
        if (prefab == null)
        {
            copy = new GameObject(i + " Empty");
            copy.transform.SetParent(weapons, false);
            copy.SetActive(false);
            return copy;
        }
        copy = Object.Instantiate(prefab, weapons);
        copy.name = prefab.name;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        if (copy.activeSelf) copy.SetActive(false);
        return copy;
    }

    /// <summary>Plays a clip once at a point (a short-lived AudioSource object).</summary>
    internal static void PlayAt(AudioClip clip, Vector3 at, float volume = 1f)
    {
        if (clip == null) return;
        GameObject go = new GameObject("One shot audio");
        go.transform.position = at;
        AudioSource src = go.AddComponent<AudioSource>();
        // Like AudioSource.PlayClipAtPoint, the source carries the clip it plays.
        src.clip = clip;
        src.PlayOneShot(clip, volume);
        Object.Destroy(go, clip.length + 0.1f);
    }

    private static GameObject Asset(string name)
    {
        GameObject go = new GameObject(name);
        Resources.MakeAsset(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        GameObject c = new GameObject(name);
        c.transform.SetParent(parent.transform, false);
        c.transform.localPosition = local;
        return c;
    }

    private static GameObject HeldBase(int index, string name, float length)
    {
        while (Held.Count <= index) Held.Add(null);
        while (Pickups.Count <= index) Pickups.Add(null);
        GameObject go = Asset(index + " " + name);
        go.SetActive(false);
        Child(go, "handPosition", Vector3.zero);
        Child(go, "Model", new Vector3(0f, 0f, length * 0.5f));
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        BoxCollider bc = go.AddComponent<BoxCollider>();
        bc.isTrigger = true;
        bc.size = new Vector3(0.1f, 0.2f, length);
        bc.center = new Vector3(0f, 0f, length * 0.5f);
        go.AddComponent<BodyPart>().isGun = true;
        go.AddComponent<Weapon>();
        Held[index] = go;

        GameObject p = Asset(name);
        Rigidbody prb = p.AddComponent<Rigidbody>();
        prb.mass = 1f;
        BoxCollider pbc = p.AddComponent<BoxCollider>();
        pbc.size = new Vector3(0.2f, 0.25f, Mathf.Max(0.3f, length));
        pbc.sharedMaterial = bouncy;
        p.AddComponent<WeaponPickUp>().id = index;
        Child(p, name, Vector3.zero);
        Pickups[index] = p;
        return go;
    }

    private static GameObject Gun(int index, string name, float cd, int ammo, float damage, int pellets, float spread, float speed, float force)
    {
        GameObject go = HeldBase(index, name, 0.6f);
        Child(go, "Muzzle", new Vector3(0f, 0.05f, 0.65f));
        Weapon w = go.GetComponent<Weapon>();
        w.cd = cd;
        w.shotsBeforeReload = ammo;
        w.bulletsPerShot = pellets;
        w.spread = spread;
        w.torsoRecoil = force * 5f;
        w.recoil = force * 0.5f;

        GameObject b = Asset(name + "Bullet");
        b.AddComponent<RayCastForward>().speed = speed;
        ProjectileCollision pc = b.AddComponent<ProjectileCollision>();
        pc.damage = damage;
        pc.force = force * 1000f;   // the game's units: a round's force runs in the thousands
        w.projectile = b;
        return go;
    }

    private static GameObject Thrown(int index, string name, float cd, int ammo, float launchSpeed, float radius)
    {
        GameObject go = HeldBase(index, name, 0.3f);
        Child(go, "Muzzle", new Vector3(0f, 0.05f, 0.35f));
        Weapon w = go.GetComponent<Weapon>();
        w.cd = cd;
        w.shotsBeforeReload = ammo;
        w.launchSpeed = launchSpeed;

        GameObject b = Asset(name + "Shot");
        Rigidbody rb = b.AddComponent<Rigidbody>();
        rb.mass = 0.5f;
        b.AddComponent<SphereCollider>().radius = radius;
        ProjectileCollision pc = b.AddComponent<ProjectileCollision>();
        pc.damage = 0f;
        pc.force = 0f;
        w.projectile = b;
        return go;
    }

    private static void Warhead(GameObject held, float radius, float damage, float force, float fuse, bool onImpact)
    {
        GameObject shot = held.GetComponent<Weapon>().projectile;
        Explosion e = shot.AddComponent<Explosion>();
        e.radius = radius; e.damage = damage; e.force = force; e.fuse = fuse; e.onImpact = onImpact;
    }

    private static void Snake(int index, string name, float cd, int ammo)
    {
        GameObject go = HeldBase(index, name, 0.3f);
        Child(go, "Muzzle", new Vector3(0f, 0.05f, 0.35f));
        Weapon w = go.GetComponent<Weapon>();
        w.cd = cd;
        w.shotsBeforeReload = ammo;
        w.launchSpeed = 8f;
        GameObject b = Asset("Snake");
        Rigidbody rb = b.AddComponent<Rigidbody>();
        rb.mass = 0.5f;
        rb.freezeRotation = true;
        b.AddComponent<SphereCollider>().radius = 0.2f;
        ProjectileCollision pc = b.AddComponent<ProjectileCollision>();
        pc.damage = 0f;
        b.AddComponent<SnakeAI>();
        w.projectile = b;
    }

    private static GameObject Melee(int index, string name, float cd, float damageMultiplier, float forceMultiplier, float length)
    {
        GameObject go = HeldBase(index, name, length);
        Weapon w = go.GetComponent<Weapon>();
        w.cd = cd;
        w.shotsBeforeReload = 0;
        PunchForce pf = go.AddComponent<PunchForce>();
        pf.damageMultiplier = damageMultiplier;
        pf.forceMultiplier = forceMultiplier;
        pf.reach = 1.5f;
        return go;
    }
}
