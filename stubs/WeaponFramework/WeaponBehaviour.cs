// Small working replacement for WeaponFramework's WeaponBehaviour (weapon hooks driven by the game's input and weapon flow, through Harmony patches and a driver), written from its callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>
    /// Base of a weapon's own code, added to the held weapon. It declares no Unity messages of its own
    /// (subclasses declare theirs privately): the hooks are driven by <see cref="WeaponDriver"/> and
    /// WeaponFramework's patches on the game.
    /// </summary>
    public abstract class WeaponBehaviour : MonoBehaviour
    {
        internal static readonly AccessTools.FieldRef<Fighting, int> BulletsLeft =
            AccessTools.FieldRefAccess<Fighting, int>("bulletsLeft");
        internal static readonly AccessTools.FieldRef<Fighting, Transform> AimPosition =
            AccessTools.FieldRefAccess<Fighting, Transform>("aimPosition");

        /// <summary>Behaviours currently equipped (OnEquip ran, OnUnequip not yet).</summary>
        internal static readonly List<WeaponBehaviour> Equipped = new List<WeaponBehaviour>();

        // State kept by the framework.
        internal Fighting equippedBy;
        internal bool countsAttackAsShot = true;
        internal bool attackDown;
        internal float attackHeld;
        internal float charge;
        internal bool altDown;
        internal float altHeld;
        internal float lastAttackAt = -1000f;
        private Controller owner;
        private Weapon weapon;
        private List<Renderer> hiddenRenderers;

        // ---- what subclasses read -------------------------------------------------------------

        /// <summary>The player whose weapon this is (the root of the held weapon), or null.</summary>
        public Controller Owner
        {
            get
            {
                if (equippedBy != null) { Controller c = equippedBy.GetComponent<Controller>(); if (c != null) return c; }
                if (owner == null || owner.transform != transform.root) owner = transform.root.GetComponent<Controller>();
                return owner;
            }
        }

        /// <summary>The holder's Fighting while held, else null.</summary>
        public Fighting Fighting
        {
            get
            {
                Fighting f = HolderFighting();
                return f != null && f.weapon != null && f.weapon == Weapon && gameObject.activeInHierarchy ? f : null;
            }
        }

        public Weapon Weapon
        {
            get { if (weapon == null) weapon = GetComponent<Weapon>(); return weapon; }
        }

        public bool IsHeld { get { return Fighting != null; } }

        /// <summary>The unit aim (Fighting.aimPosition forward, in the play plane).</summary>
        public Vector3 Aim
        {
            get
            {
                Fighting f = HolderFighting();
                Vector3 a = Vector3.zero;
                Transform ap = f != null ? AimPosition(f) : null;
                if (ap != null) a = ap.forward;
                else if (Weapon != null) a = transform.forward;
                a.x = 0f;
                if (a.sqrMagnitude < 1e-8f) a = Vector3.forward;
                return a.normalized;
            }
        }

        public Transform MuzzleTransform
        {
            get
            {
                Transform m = transform.Find("Muzzle");
                if (m != null) return m;
                foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == "Muzzle") return t;
                return transform;
            }
        }

        /// <summary>The shot origin in the world.</summary>
        public Vector3 Muzzle { get { return MuzzleTransform.position; } }

        /// <summary>The owner's torso body, or null.</summary>
        public Rigidbody Torso
        {
            get
            {
                Controller c = Owner;
                if (c == null) return null;
                Torso t = c.GetComponentInChildren<Torso>();
                return t != null ? t.GetComponent<Rigidbody>() : null;
            }
        }

        /// <summary>0..1 over the definition's ChargeTime while attack is held; still set in OnAttack on release.
        /// For stock charge weapons (bow) the game's own charge.</summary>
        public float Charge
        {
            get
            {
                WeaponDefinition d = Definition;
                if (d != null && d.ChargeTime > 0f) return charge;
                Weapon w = Weapon;
                if (w != null && w.maxChargeTime > 0f) return Mathf.Clamp01(w.currentCharge / w.maxChargeTime);
                return 0f;
            }
        }

        /// <summary>The holder's ammo (Fighting.bulletsLeft).</summary>
        public int AmmoLeft
        {
            get { Fighting f = HolderFighting(); return f != null ? BulletsLeft(f) : 0; }
            set { Fighting f = HolderFighting(); if (f != null) BulletsLeft(f) = value; }
        }

        /// <summary>False: an attack spends no ammo (the behaviour spends it with UseAmmo).</summary>
        public bool CountsAttackAsShot
        {
            get { return countsAttackAsShot; }
            set { countsAttackAsShot = value; }
        }

        // ---- what subclasses call ---------------------------------------------------------------

        public void UseAmmo(int n = 1)
        {
            Fighting f = HolderFighting();
            if (f == null || n <= 0) return;
            BulletsLeft(f) = Mathf.Max(0, BulletsLeft(f) - n);
        }

        /// <summary>The holder lets go of the weapon (it becomes a pickup).</summary>
        public void Drop()
        {
            Fighting f = Fighting;
            if (f == null) return;
            f.DropWeapon();
        }

        /// <summary>Shows or hides the held model (parts hidden by the model stay hidden).</summary>
        public void SetVisible(bool visible)
        {
            if (!visible)
            {
                if (hiddenRenderers == null) hiddenRenderers = new List<Renderer>();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }
            }
            else if (hiddenRenderers != null)
            {
                foreach (Renderer r in hiddenRenderers) if (r != null) r.enabled = true;
                hiddenRenderers = null;
            }
        }

        /// <summary>Starts the weapon's cooldown again, as an attack does (Fighting.counter = 0).</summary>
        public void ResetCooldown()
        {
            Fighting f = HolderFighting();
            if (f != null) f.counter = 0f;
            lastAttackAt = Time.time;
        }

        /// <summary>Plays one of the weapon's shoot sounds.</summary>
        public void PlayShootSound()
        {
            WeaponDefinition d = Definition;
            AudioClip[] clips = d != null && d.ShootSounds != null ? d.ShootSounds : (Weapon != null ? Weapon.clips : null);
            Sounds.Play(Owner, Sounds.Pick(clips), 1f);
        }

        // ---- hooks ----------------------------------------------------------------------------

        public virtual void OnEquip() { }
        public virtual void OnUnequip() { }
        /// <summary>True: this replaces the base weapon's attack. False: the base weapon attacks as normal.</summary>
        public virtual bool OnAttack() { return false; }
        public virtual void OnAttackHeld(float seconds) { }
        public virtual void OnAttackReleased(float heldFor) { }
        public virtual void OnAltPressed() { }
        public virtual void OnAltHeld(float seconds) { }
        public virtual void OnAltReleased(float heldFor) { }
        public virtual void AfterAttack() { }
        public virtual float ModifyDamage(Controller victim, float damage) { return damage; }
        public virtual void OnDamageDealt(Controller victim, float damage, bool killed) { }
        public virtual void OnShot(GameObject projectile) { }

        // ---- framework side --------------------------------------------------------------------

        /// <summary>The held weapon's behaviour of a player, or null.</summary>
        internal static WeaponBehaviour HeldBy(Controller c)
        {
            if (c == null) return null;
            Fighting f = c.GetComponent<Fighting>();
            if (f == null || f.weapon == null || !f.weapon.gameObject.activeInHierarchy) return null;
            return f.weapon.GetComponent<WeaponBehaviour>();
        }

        internal WeaponDefinition Definition
        {
            get { WeaponInfo i = WeaponRegistry.Of(Weapon); return i != null ? i.Definition : null; }
        }

        internal Fighting HolderFighting()
        {
            if (equippedBy != null) return equippedBy;
            Transform root = transform.root;
            return root != transform ? root.GetComponent<Fighting>() : null;
        }

        private static readonly Dictionary<Type, bool> altCache = new Dictionary<Type, bool>();

        /// <summary>Whether this behaviour's type overrides any alt hook (then the game's block is suppressed).</summary>
        internal bool UsesAlt
        {
            get
            {
                Type t = GetType();
                if (altCache.TryGetValue(t, out bool v)) return v;
                v = false;
                foreach (string n in new[] { "OnAltPressed", "OnAltHeld", "OnAltReleased" })
                {
                    MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public);
                    if (m != null && m.DeclaringType != typeof(WeaponBehaviour)) v = true;
                }
                altCache[t] = v;
                return v;
            }
        }

        internal static void Guard(WeaponBehaviour b, string hook, Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.LogError(hook + " of " + (b != null ? b.GetType().Name : "?") + " failed: " + e); }
        }

        /// <summary>Runs OnEquip for f's weapon (after the game set bulletsLeft); unequips whatever f held before.</summary>
        internal static void Equip(Fighting f, WeaponBehaviour b)
        {
            foreach (WeaponBehaviour o in Equipped.ToArray())
                if (o != b && (o == null || o.equippedBy == f)) Unequip(o);
            if (b == null || Equipped.Contains(b)) return;
            b.equippedBy = f;
            b.attackDown = false; b.attackHeld = 0f; b.charge = 0f;
            b.altDown = false; b.altHeld = 0f;
            Equipped.Add(b);
            WeaponDefinition d = b.Definition;
            if (d != null && d.DrawSounds != null && d.DrawSounds.Length > 0)
                Sounds.Play(f.GetComponent<Controller>(), Sounds.Pick(d.DrawSounds), 1f);
            Guard(b, "OnEquip", b.OnEquip);
        }

        internal static void Unequip(WeaponBehaviour b)
        {
            Equipped.Remove(b);
            if (b == null) return; // destroyed
            if (b.attackDown)
            {
                b.attackDown = false;
                float held = b.attackHeld;
                Guard(b, "OnAttackReleased", () => b.OnAttackReleased(held));
            }
            if (b.altDown)
            {
                b.altDown = false;
                float held = b.altHeld;
                Guard(b, "OnAltReleased", () => b.OnAltReleased(held));
            }
            b.charge = 0f;
            if (b.hiddenRenderers != null) b.SetVisible(true);
            Guard(b, "OnUnequip", b.OnUnequip);
            b.equippedBy = null;
        }

        /// <summary>True while the framework itself calls Fighting.Attack for a charge weapon's release.</summary>
        internal static bool Releasing;

        /// <summary>One frame of input for an equipped behaviour (run by the driver).</summary>
        internal void Tick(float dt)
        {
            Fighting f = Fighting;
            if (f == null) return;
            Controller c = f.GetComponent<Controller>();
            PlayerActions input = c != null ? c.PlayerActions : null;
            CharacterInformation info = c != null ? c.GetComponent<CharacterInformation>() : null;
            bool dead = info != null && info.isDead || Status.IsStunned(c);
            bool attack = !dead && input != null && input.Attack != null && input.Attack.IsPressed;
            bool alt = !dead && input != null && input.Block != null && input.Block.IsPressed;
            WeaponDefinition d = Definition;
            float chargeTime = d != null ? d.ChargeTime : 0f;

            if (attack)
            {
                if (!attackDown) { attackDown = true; attackHeld = 0f; }
                else attackHeld += dt;
                if (chargeTime > 0f) charge = Mathf.Clamp01(attackHeld / chargeTime);
                float held = attackHeld;
                Guard(this, "OnAttackHeld", () => OnAttackHeld(held));
            }
            else if (attackDown)
            {
                attackDown = false;
                float held = attackHeld;
                if (chargeTime > 0f && IsHeld && f.counter >= (Weapon != null ? Weapon.cd : 0f))
                {
                    bool was = Releasing;
                    Releasing = true;
                    try { f.Attack(); }
                    catch (Exception e) { Plugin.LogError("Charged attack failed: " + e); }
                    finally { Releasing = was; }
                }
                if (this != null) Guard(this, "OnAttackReleased", () => OnAttackReleased(held));
                charge = 0f;
                attackHeld = 0f;
            }
            if (this == null || Fighting == null) return;

            if (alt)
            {
                if (!altDown)
                {
                    altDown = true; altHeld = 0f;
                    Guard(this, "OnAltPressed", OnAltPressed);
                    if (this == null || Fighting == null) return;
                }
                else altHeld += dt;
                float held = altHeld;
                Guard(this, "OnAltHeld", () => OnAltHeld(held));
            }
            else if (altDown)
            {
                altDown = false;
                float held = altHeld;
                Guard(this, "OnAltReleased", () => OnAltReleased(held));
            }
        }
    }

    /// <summary>Drives equipped behaviours once per frame (one global instance on the plug-in's object).</summary>
    public sealed class WeaponDriver : MonoBehaviour
    {
        private void Update()
        {
            // Weapons taken up without SetWeapon's patch noticing (or equipped before it was applied).
            ControllerHandler h = ControllerHandler.Instance;
            if (h != null && h.players != null)
                foreach (Controller c in h.players.ToArray())
                {
                    if (c == null) continue;
                    Fighting f = c.GetComponent<Fighting>();
                    WeaponBehaviour b = f != null && f.weapon != null && f.weapon.gameObject.activeInHierarchy
                        ? f.weapon.GetComponent<WeaponBehaviour>() : null;
                    if (b != null && !WeaponBehaviour.Equipped.Contains(b)) WeaponBehaviour.Equip(f, b);
                }

            float dt = Time.deltaTime;
            foreach (WeaponBehaviour b in WeaponBehaviour.Equipped.ToArray())
            {
                if (b == null || !b.IsHeld) { WeaponBehaviour.Unequip(b); continue; }
                b.Tick(dt);
            }
        }

        private void LateUpdate()
        {
            // The game's block is off while the held behaviour uses the block button itself.
            foreach (WeaponBehaviour b in WeaponBehaviour.Equipped)
            {
                if (b == null || !b.UsesAlt) continue;
                Fighting f = b.Fighting;
                BlockHandler bh = f != null ? f.GetComponent<BlockHandler>() : null;
                if (bh != null) bh.isBlocking = false;
            }
        }
    }

    /// <summary>On every stock shot: which weapon (and behaviour) fired it, so its hits are credited to that weapon.</summary>
    public sealed class ShotMark : MonoBehaviour
    {
        public Weapon Weapon;
        public WeaponBehaviour Behaviour;
    }

    /// <summary>Harmony patches on the game that drive WeaponBehaviour.</summary>
    [HarmonyPatch]
    internal static class WeaponHooks
    {
        // ---- equip / unequip ----

        [HarmonyPostfix, HarmonyPatch(typeof(Fighting), "SetWeapon")]
        private static void SetWeaponPost(Fighting __instance)
        {
            Weapon w = __instance.weapon;
            // The definition's Ammo is the ammo the weapon comes with; shotsBeforeReload stays its magazine.
            WeaponInfo info = w != null ? WeaponRegistry.Of(w) : null;
            if (info != null && info.Definition.Ammo > 0) WeaponBehaviour.BulletsLeft(__instance) = info.Definition.Ammo;
            WeaponBehaviour b = w != null ? w.GetComponent<WeaponBehaviour>() : null;
            WeaponBehaviour.Equip(__instance, b);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fighting), "Dissarm")]
        private static void DissarmPost(Fighting __instance)
        {
            foreach (WeaponBehaviour b in WeaponBehaviour.Equipped.ToArray())
                if (b == null || (b.equippedBy == __instance && !b.IsHeld)) WeaponBehaviour.Unequip(b);
        }

        // ---- attack ----

        [HarmonyPrefix, HarmonyPatch(typeof(Fighting), "Attack")]
        private static bool AttackPre(Fighting __instance, out WeaponBehaviour __state)
        {
            __state = null;
            Weapon w = __instance.weapon;
            WeaponBehaviour b = w != null ? w.GetComponent<WeaponBehaviour>() : null;
            if (b == null) return true;
            if (!WeaponBehaviour.Equipped.Contains(b)) WeaponBehaviour.Equip(__instance, b);
            WeaponDefinition d = b.Definition;
            // A charge weapon attacks once, on release (the driver calls Attack then).
            if (d != null && d.ChargeTime > 0f && !WeaponBehaviour.Releasing) return false;
            // An empty gun, or an empty weapon of another base that counts its attacks: the game's handling of an
            // empty gun (it is thrown).
            if ((w.projectile != null || w.shotsBeforeReload > 0) && WeaponBehaviour.BulletsLeft(__instance) <= 0)
            {
                if (w.projectile == null) __instance.ThrowWeapon(false);
                return w.projectile != null;
            }

            float counterBefore = __instance.counter;
            bool handled = false;
            try { handled = b.OnAttack(); }
            catch (Exception e) { Plugin.LogError("OnAttack of " + b.GetType().Name + " failed: " + e); handled = true; }
            b.lastAttackAt = Time.time;
            if (!handled) { __state = b; return true; }
            if (__instance.counter == counterBefore) __instance.counter = 0f;
            if (b != null && b.countsAttackAsShot && __instance.weapon == w)
                WeaponBehaviour.BulletsLeft(__instance) = Mathf.Max(0, WeaponBehaviour.BulletsLeft(__instance) - 1);
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fighting), "Attack")]
        private static void AttackPost(Fighting __instance, WeaponBehaviour __state)
        {
            if (__state == null || __state.Fighting != __instance) return;
            WeaponBehaviour b = __state;
            WeaponBehaviour.Guard(b, "AfterAttack", b.AfterAttack);
        }

        // ---- shots ----

        [HarmonyPostfix, HarmonyPatch(typeof(Weapon), "SpawnBullet")]
        private static void SpawnBulletPost(Weapon __instance, GameObject __result)
        {
            if (__result == null) return;
            WeaponBehaviour b = __instance.GetComponent<WeaponBehaviour>();
            ShotMark mark = __result.GetComponent<ShotMark>();
            if (mark == null) mark = __result.AddComponent<ShotMark>();
            mark.Weapon = __instance;
            mark.Behaviour = b;

            WeaponInfo info = WeaponRegistry.Of(__instance);
            WeaponDefinition d = info != null ? info.Definition : null;
            if (d != null && b != null && d.ChargeTime > 0f && d.ChargePower > 0f && d.ChargePower != 1f)
            {
                float k = Mathf.Lerp(1f, d.ChargePower, b.Charge);
                RayCastForward r = __result.GetComponent<RayCastForward>();
                if (r != null) r.speed *= k;
                Rigidbody rb = __result.GetComponent<Rigidbody>();
                if (rb != null && r == null) rb.velocity *= k;
                foreach (ProjectileCollision pc in __result.GetComponentsInChildren<ProjectileCollision>(true)) pc.damage *= k;
            }
            if (b != null) { GameObject shot = __result; WeaponBehaviour.Guard(b, "OnShot", () => b.OnShot(shot)); }
        }

        // ---- damage: which weapon a game hit belongs to ----

        private struct Source { public bool Known; public WeaponBehaviour Behaviour; }
        private static readonly List<Source> sources = new List<Source>();

        [HarmonyPrefix, HarmonyPatch(typeof(PunchForce), "HitPlayer")]
        private static void HitPlayerPre(PunchForce __instance)
        {
            sources.Add(new Source { Known = true, Behaviour = __instance.GetComponent<WeaponBehaviour>() });
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(PunchForce), "HitPlayer")]
        private static Exception HitPlayerFin(Exception __exception)
        {
            if (sources.Count > 0) sources.RemoveAt(sources.Count - 1);
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
        private static void HitObjectPre(ProjectileCollision __instance)
        {
            ShotMark m = __instance.GetComponentInParent<ShotMark>();
            sources.Add(m != null ? new Source { Known = true, Behaviour = m.Behaviour } : new Source());
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
        private static Exception HitObjectFin(Exception __exception)
        {
            if (sources.Count > 0) sources.RemoveAt(sources.Count - 1);
            return __exception;
        }

        internal sealed class DamageState
        {
            public WeaponBehaviour Behaviour;
            public Controller Victim;
            public float HealthBefore;
            public float Damage;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
        private static void TakeDamagePre(HealthHandler __instance, ref float damage, Controller damager, out DamageState __state)
        {
            __state = null;
            if (Hits.Dealing) return; // Hits.Damage ran the hooks itself
            WeaponBehaviour b;
            if (sources.Count > 0 && sources[sources.Count - 1].Known) b = sources[sources.Count - 1].Behaviour;
            else b = WeaponBehaviour.HeldBy(damager);
            if (b == null) return;
            Controller victim = __instance.GetComponent<Controller>();
            CharacterInformation ci = __instance.GetComponent<CharacterInformation>();
            if (victim == null || (ci != null && ci.isDead) || damage <= 0f) return;
            float d = damage;
            try { d = b.ModifyDamage(victim, damage); }
            catch (Exception e) { Plugin.LogError("ModifyDamage of " + b.GetType().Name + " failed: " + e); }
            damage = d;
            __state = new DamageState { Behaviour = b, Victim = victim, HealthBefore = __instance.health, Damage = d };
        }

        [HarmonyPostfix, HarmonyPatch(typeof(HealthHandler), "TakeDamage")]
        private static void TakeDamagePost(HealthHandler __instance, DamageState __state)
        {
            if (__state == null || __state.Behaviour == null) return;
            if (__instance.health >= __state.HealthBefore) return; // blocked or refused
            CharacterInformation ci = __instance.GetComponent<CharacterInformation>();
            bool killed = (ci != null && ci.isDead) || __instance.health <= 0f;
            WeaponBehaviour b = __state.Behaviour;
            WeaponBehaviour.Guard(b, "OnDamageDealt", () => b.OnDamageDealt(__state.Victim, __state.Damage, killed));
        }
    }

    /// <summary>Suppresses the game's block while the held behaviour uses the block button (if the game has a
    /// BlockHandler.Update; the driver's LateUpdate also clears it).</summary>
    [HarmonyPatch]
    internal static class BlockHook
    {
        private static MethodBase target;

        private static bool Prepare()
        {
            target = AccessTools.Method(typeof(BlockHandler), "Update");
            return target != null;
        }

        private static MethodBase TargetMethod() { return target; }

        private static bool Prefix(BlockHandler __instance)
        {
            Controller c = __instance.GetComponent<Controller>();
            WeaponBehaviour b = WeaponBehaviour.HeldBy(c);
            if (b == null || !b.UsesAlt) return true;
            __instance.isBlocking = false;
            return false;
        }
    }
}
