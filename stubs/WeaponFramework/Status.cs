// Small working replacement for WeaponFramework's Status effects (stun, burn, poison, pin), written from its callers.
using System;
using HarmonyLib;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>
    /// Effects on players. A stun switches the player's Fighting and BlockHandler off (no attack,
    /// throw, pick-up or block; the held weapon is still posed at the hand), sets
    /// Fighting.movementMultiplier to 0 (no walking) and refuses Controller.Jump (a Harmony prefix)
    /// until it runs out; everything is restored afterwards. IsStunned tells other parts of WF.
    /// Burn and poison deal dps in 0.25 s ticks through the game's TakeDamage, credited to `by`.
    /// </summary>
    public static class Status
    {
        internal const float TickTime = 0.25f;

        /// <summary>Stuns for seconds from now; calling again extends, never shortens.</summary>
        public static void Stun(Controller c, float seconds)
        {
            if (c == null || seconds <= 0f) return;
            PatchJump();
            Effects(c).StunFor(seconds);
        }

        public static bool IsStunned(Controller c)
        {
            if (c == null) return false;
            StatusEffects e = c.GetComponent<StatusEffects>();
            return e != null && e.Stunned;
        }

        public static void Burn(Controller victim, Controller by, float dps, float seconds)
        {
            if (victim == null || Players.IsDead(victim) || seconds <= 0f) return;
            Effects(victim).Burn.Add(by, dps, seconds);
        }

        public static void Poison(Controller victim, Controller by, float dps, float seconds)
        {
            if (victim == null || Players.IsDead(victim) || seconds <= 0f) return;
            Effects(victim).Poison.Add(by, dps, seconds);
        }

        public static bool IsBurning(Controller c)
        {
            if (c == null) return false;
            StatusEffects e = c.GetComponent<StatusEffects>();
            return e != null && e.Burn.Active;
        }

        public static void Extinguish(Controller c)
        {
            if (c == null) return;
            StatusEffects e = c.GetComponent<StatusEffects>();
            if (e != null) e.Burn.Stop();
        }

        /// <summary>Holds one body part where it is (kinematic) for seconds; again extends.</summary>
        public static void Pin(BodyPart part, float seconds)
        {
            if (part == null || seconds <= 0f) return;
            Rigidbody rb = part.GetComponent<Rigidbody>();
            if (rb == null) return;
            Pinned p = part.GetComponent<Pinned>();
            if (p == null) p = part.gameObject.AddComponent<Pinned>();
            p.Hold(rb, seconds);
        }

        private static StatusEffects Effects(Controller c)
        {
            StatusEffects e = c.GetComponent<StatusEffects>();
            if (e == null) e = c.gameObject.AddComponent<StatusEffects>();
            return e;
        }

        // ---- stunned players cannot jump ----

        private static bool patched;

        private static void PatchJump()
        {
            if (patched) return;
            patched = true;
            try
            {
                var jump = AccessTools.Method(typeof(Controller), "Jump");
                if (jump != null)
                    new Harmony("stickfight.weaponframework.status").Patch(jump,
                        prefix: new HarmonyMethod(typeof(Status), nameof(JumpPrefix)));
            }
            catch (Exception) { /* without the patch a stunned player can still jump */ }
        }

        private static bool JumpPrefix(Controller __instance) { return !IsStunned(__instance); }
    }

    /// <summary>A damage-over-time effect: the strongest dps applied, until the latest end.</summary>
    internal sealed class Dot
    {
        public Controller By;
        public float Dps;
        public float Until = -1f;
        public float NextTick;

        public bool Active { get { return Until > Time.time; } }

        public void Add(Controller by, float dps, float seconds)
        {
            if (!Active) { Dps = 0f; NextTick = Time.time + Status.TickTime; }
            By = by;
            Dps = Mathf.Max(Dps, dps);
            Until = Mathf.Max(Until, Time.time + seconds);
        }

        public void Stop() { Until = -1f; Dps = 0f; }

        /// <summary>Deals the ticks that are due.</summary>
        public void Run(Controller victim)
        {
            // a tick due at the very end still counts, so dps x seconds is dealt in full
            while (NextTick <= Until + 0.001f && Time.time + 0.001f >= NextTick && !Players.IsDead(victim))
            {
                NextTick += Status.TickTime;
                Hits.Deal(By, victim, Dps * Status.TickTime, Vector3.up, true);
            }
        }
    }

    /// <summary>The status effects of one player (on the Controller's object).</summary>
    internal sealed class StatusEffects : MonoBehaviour
    {
        public readonly Dot Burn = new Dot();
        public readonly Dot Poison = new Dot();

        private float stunUntil = -1f;
        private bool stunApplied;
        private bool fightingWas, blockWas;
        private float movementWas = 1f;
        private Fighting fighting;
        private BlockHandler block;

        public bool Stunned { get { return stunUntil > Time.time; } }

        public void StunFor(float seconds)
        {
            stunUntil = Mathf.Max(stunUntil, Time.time + seconds);
            if (!stunApplied) ApplyStun();
        }

        private void ApplyStun()
        {
            stunApplied = true;
            fighting = GetComponent<Fighting>();
            block = GetComponent<BlockHandler>();
            if (fighting != null)
            {
                fightingWas = fighting.enabled;
                movementWas = fighting.movementMultiplier;
                fighting.enabled = false;
                fighting.movementMultiplier = 0f;
            }
            if (block != null)
            {
                blockWas = block.enabled;
                block.enabled = false;
                block.isBlocking = false;
            }
        }

        private void ReleaseStun()
        {
            stunApplied = false;
            if (fighting != null)
            {
                fighting.enabled = fightingWas;
                if (fighting.movementMultiplier == 0f) fighting.movementMultiplier = movementWas;
            }
            if (block != null) block.enabled = blockWas;
        }

        private void FixedUpdate()
        {
            Controller c = GetComponent<Controller>();
            if (stunApplied)
            {
                if (!Stunned || Players.IsDead(c)) { stunUntil = -1f; ReleaseStun(); }
                else
                {
                    if (fighting != null) fighting.movementMultiplier = 0f;
                    if (block != null) block.isBlocking = false;
                }
            }
            if (Players.IsDead(c)) { Burn.Stop(); Poison.Stop(); return; }
            Burn.Run(c);
            Poison.Run(c);
        }

        private void LateUpdate()
        {
            // Fighting is off while stunned, so the held weapon is kept at the hand here.
            if (stunApplied && fighting != null && fighting.weapon != null) PoseWeapon(fighting);
        }

        private static System.Reflection.MethodInfo pose;
        private static bool poseTried;

        private static void PoseWeapon(Fighting f)
        {
            if (!poseTried)
            {
                poseTried = true;
                pose = AccessTools.Method(typeof(Fighting), "PoseWeapon");
            }
            if (pose != null && pose.GetParameters().Length == 0)
            {
                try { pose.Invoke(f, null); } catch (Exception) { pose = null; }
            }
        }

        private void OnDestroy()
        {
            if (stunApplied) ReleaseStun();
        }
    }

    /// <summary>Holds a body part still: kinematic and put back at its spot each step.</summary>
    internal sealed class Pinned : MonoBehaviour
    {
        private Rigidbody body;
        private bool wasKinematic;
        private Vector3 spot;
        private Quaternion turn;
        private float until;
        private bool holding;

        public void Hold(Rigidbody rb, float seconds)
        {
            if (!holding)
            {
                body = rb;
                wasKinematic = rb.isKinematic;
                spot = rb.transform.position;
                turn = rb.transform.rotation;
                rb.velocity = Vector3.zero;
                rb.isKinematic = true;
                holding = true;
            }
            until = Mathf.Max(until, Time.time + seconds);
        }

        private void FixedUpdate()
        {
            if (!holding || body == null) return;
            if (Time.time >= until) { Release(); return; }
            body.transform.position = spot;
            body.transform.rotation = turn;
        }

        private void Release()
        {
            holding = false;
            if (body != null) body.isKinematic = wasKinematic;
            Destroy(this);
        }

        private void OnDestroy()
        {
            if (holding && body != null) body.isKinematic = wasKinematic;
        }
    }
}
