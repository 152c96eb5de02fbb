// Small working replacement for WeaponFramework's hit finding and damage (Hits, PlayerHit), written from its callers; damage goes through the game's own HealthHandler.TakeDamage.
using System.Collections.Generic;
using UnityEngine;

namespace WeaponFramework
{
    /// <summary>One player reached by an attack: who, which body part (may be null) and where.</summary>
    public class PlayerHit
    {
        public Controller Victim;
        public BodyPart Part;
        public Vector3 Point;
    }

    public static class Hits
    {
        /// <summary>
        /// True while Hits calls HealthHandler.TakeDamage, so WF's own TakeDamage patch (which runs
        /// the held weapon's ModifyDamage/OnDamageDealt for the game's melee hits) leaves these hits
        /// alone: they were modified here already.
        /// </summary>
        internal static bool Dealing;

        /// <summary>Every living player but the attacker whose body comes within width of the segment; one hit each, at the nearest part.</summary>
        public static IEnumerable<PlayerHit> AlongLine(Controller attacker, Vector3 from, Vector3 to, float width, bool valuables = false)
        {
            var list = new List<PlayerHit>();
            foreach (Controller c in Players.Alive)
            {
                if (c == attacker) continue;
                float t;
                PlayerHit h = Players.Nearest(c, from, to, Mathf.Max(0f, width), out t);
                if (h != null) list.Add(h);
            }
            return list;
        }

        /// <summary>Every living player (the attacker only with includeOwner) with a body part within radius of center.</summary>
        public static IEnumerable<PlayerHit> InRadius(Controller attacker, Vector3 center, float radius, bool includeOwner = false)
        {
            var list = new List<PlayerHit>();
            foreach (Controller c in Players.Alive)
            {
                if (c == attacker && !includeOwner) continue;
                float t;
                PlayerHit h = Players.Nearest(c, center, center, Mathf.Max(0f, radius), out t);
                if (h != null) list.Add(h);
            }
            return list;
        }

        /// <summary>
        /// Deals one hit. The attacker's held WeaponBehaviour may change the damage first. Refused
        /// (false) when there is no living victim, or when the victim blocks it (unless penetrate):
        /// then the game's block happens instead (a block holds when the victim faces the attack).
        /// melee: the attack is judged as coming from the attacker's side, not along direction. lethal false leaves the victim at least 1 HP. push is a velocity change
        /// along direction on the whole body.
        /// </summary>
        public static bool Damage(Controller attacker, PlayerHit hit, float damage, Vector3 direction,
            float push = 0f, bool melee = false, bool lethal = true, bool penetrate = false)
        {
            if (hit == null || hit.Victim == null) return false;
            Controller victim = hit.Victim;
            if (Players.IsDead(victim)) return false;

            // A melee hit comes from the attacker's side; a shot along its own direction.
            Vector3 from = direction;
            if (melee && attacker != null)
            {
                from = Players.Center(victim) - Players.Center(attacker);
                if (Mathf.Abs(from.z) < 1e-3f) from = direction;
            }
            if (!penetrate && Blocks(victim, from))
            {
                BlockHandler bh = victim.GetComponent<BlockHandler>();
                if (bh != null) bh.DoBlock();
                return false;
            }

            WeaponBehaviour wb = attacker != null ? WeaponBehaviour.HeldBy(attacker) : null;
            if (wb != null) damage = wb.ModifyDamage(victim, damage);

            Vector3 dir = direction;
            if (dir.sqrMagnitude > 1e-8f) dir = dir.normalized;

            float dealt = Deal(attacker, victim, damage, dir, lethal);
            bool killed = Players.IsDead(victim);

            if (push != 0f && dir.sqrMagnitude > 0f) Moves.Push(victim, dir * push);

            if (wb != null) wb.OnDamageDealt(victim, dealt, killed);
            return true;
        }

        /// <summary>
        /// Takes HP through the game's TakeDamage (so deaths are the game's); returns what was dealt.
        /// lethal false keeps the victim at 1 HP or more. The block was decided by the caller, so the
        /// game's own block check is kept out of this call.
        /// </summary>
        internal static float Deal(Controller attacker, Controller victim, float damage, Vector3 dir, bool lethal)
        {
            HealthHandler hh = victim != null ? victim.GetComponent<HealthHandler>() : null;
            if (hh == null) return 0f;
            // the game scales damage by the match HP option (100 = as given)
            float scale = 100f / Mathf.Max(1, OptionsHolder.HP);
            if (!lethal) damage = Mathf.Min(damage, (hh.health - 1f) / scale);
            if (damage <= 0f) return 0f;
            BlockHandler bh = victim.GetComponent<BlockHandler>();
            bool blocking = bh != null && bh.isBlocking;
            bool was = Dealing;
            Dealing = true;
            if (blocking) bh.isBlocking = false;
            try { hh.TakeDamage(damage, attacker, dir); }
            finally
            {
                Dealing = was;
                if (blocking && bh != null) bh.isBlocking = true;
            }
            return damage;
        }

        /// <summary>
        /// Whether victim blocks an attack travelling along dir: blocking and facing it (the game's
        /// own rule); an attack with no sideways part is blocked by any block.
        /// </summary>
        internal static bool Blocks(Controller victim, Vector3 dir)
        {
            if (victim == null) return false;
            BlockHandler bh = victim.GetComponent<BlockHandler>();
            if (bh == null || !bh.isBlocking) return false;
            if (Mathf.Abs(dir.z) < 1e-3f) return true;
            return dir.z * Players.FacingZ(victim) < 0f;
        }

        /// <summary>Breaks the game's breakable scenery (DestructibleObject) within width of the segment.</summary>
        public static void BreakAlong(Vector3 from, Vector3 to, float width, float damage, Controller by)
        {
            if (damage <= 0f) return;
            foreach (DestructibleObject d in Object.FindObjectsOfType<DestructibleObject>())
            {
                if (d == null) continue;
                bool any = false;
                Bounds box = new Bounds(d.transform.position, Vector3.zero);
                foreach (Collider c in d.GetComponentsInChildren<Collider>())
                {
                    if (!any) { box = c.bounds; any = true; }
                    else box.Encapsulate(c.bounds);
                }
                float t; Vector3 p;
                if (Players.SegmentToBox(from, to, box, out t, out p) <= width)
                    Object.Destroy(d.gameObject);
            }
        }
    }
}
