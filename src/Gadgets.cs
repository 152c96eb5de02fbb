/*
 * Gadget weapons that put something into the level instead of shooting. The bear trap and spring
 * pad behaviours each place a Deployable subclass beside the owner through Deployable.Place. The
 * model they pass has named parts that the subclass finds in Placed and animates in Tick, and the
 * subclass reacts to a player in OnPlayerNear. The wall builder spawns a plain cube instead and
 * hands it to RisingWall, which raises it out of the ground and lowers it again using the
 * constants on WallBuilder. Placement always offsets along z only, on the side given by the sign
 * of Aim.z.
 */
using UnityEngine;
using WeaponFramework;
using Object = UnityEngine.Object;

namespace Arsenal
{
    // ---- the spring pad ---------------------------------------------------

    internal sealed class Spring : Deployable
    {
        /// <summary>
        /// Holds the time of the last push for each controller. A body still on the pad is not
        /// pushed again until 0.6 s have passed since its own previous push.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Controller, float> last
            = new System.Collections.Generic.Dictionary<Controller, float>();
        private Transform top, spring;
        /// <summary>
        /// Holds the time of the latest bounce by anyone, shared by all controllers. It is -1 until
        /// the first bounce, and Tick reads that as the rest pose.
        /// </summary>
        private float bounceAt = -1f;

        protected override void Placed()
        {
            top = transform.Find("Look/top");
            spring = transform.Find("Look/spring");
        }

        protected override void OnPlayerNear(Controller c)
        {
            float prev;
            if (last.TryGetValue(c, out prev) && Time.time - prev < 0.6f) return;
            last[c] = Time.time;
            Moves.Push(c, Vector3.up * 30f);
            bounceAt = Time.time;
            Sounds.Play(c, Snd.Boing, 1f);
            Fx.Flash(transform.position + Vector3.up * 0.3f, new Color(0.4f, 1f, 0.5f), 1f, 0.15f);
        }

        protected override void Tick()
        {
            // the top squashes and springs back
            float t = bounceAt < 0f ? 0f : Mathf.Clamp01(1f - (Time.time - bounceAt) / 0.35f);
            // t runs from 1 at the bounce down to 0 after 0.35 s, and sin(t·π) is 0 at both ends,
            // so the pose is at rest at the bounce and after it. The peak is at t = 0.5, 0.175 s
            // in: push is 0.45, the top moves from 0.24 to 0.69, the coil centre to 0.365, and the
            // coil's height scale from 0.12 to 0.57.
            float push = (float)System.Math.Sin(t * System.Math.PI) * 0.45f;
            if (top != null) top.localPosition = new Vector3(0f, 0.24f + push, 0f);
            if (spring != null)
            {
                spring.localPosition = new Vector3(0f, 0.14f + push * 0.5f, 0f);
                spring.localScale = new Vector3(0.1f, 0.12f + push, 0.12f);
            }
        }
    }

    // ---- bear trap ---------------------------------------------------------

    // The jaws shut on the nearest body part of whoever steps in, hold it there
    // for a moment and then the trap clears away.
    internal sealed class Trap : Deployable
    {
        private bool sprung;
        private float sprungAt;
        private Transform jawL, jawR;

        protected override void Placed()
        {
            jawL = transform.Find("Look/jawL");
            jawR = transform.Find("Look/jawR");
        }

        protected override void OnPlayerNear(Controller c)
        {
            if (sprung) return;
            BodyPart leg = null;
            float best = float.MaxValue;
            // Picks the body part nearest the trap's centre, skipping the gun, so the jaws grip
            // whichever limb is closest. A controller with no such part leaves the trap armed.
            foreach (BodyPart p in c.GetComponentsInChildren<BodyPart>())
            {
                if (p.isGun) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; leg = p; }
            }
            if (leg == null) return;
            sprung = true;
            sprungAt = Time.time;
            Status.Pin(leg, 2f);
            Hits.Damage(Owner, new PlayerHit { Victim = c, Part = leg, Point = leg.transform.position },
                18f, Vector3.up);
            Sounds.Play(c, Snd.Snap, 1f);
            Fx.Flash(transform.position + Vector3.up * 0.15f, Color.white, 0.8f, 0.12f);
            Fx.Shake(Vector3.down * 0.4f);
            // Life becomes the current Age plus 2.2 in place of the 40 given at placement. That is
            // 0.2 longer than the 2 s pin.
            Life = Age + 2.2f;                                    // it does not last once it has done its job
        }

        protected override void Tick()
        {
            if (!sprung) return;
            // The jaws shut in 0.06 s. Each rotates from ±55° to flat and slides from z ±0.30 to
            // ±0.05. These start values equal the open jaws built by BearTrap.Trap, so closing
            // begins without a jump.
            float t = Mathf.Clamp01((Time.time - sprungAt) / 0.06f);
            if (jawL != null) jawL.localRotation = Quaternion.Euler(Mathf.Lerp(-55f, 0f, t), 0f, 0f);
            if (jawR != null) jawR.localRotation = Quaternion.Euler(Mathf.Lerp(55f, 0f, t), 0f, 0f);
            if (jawL != null) jawL.localPosition = new Vector3(0f, 0.10f, Mathf.Lerp(-0.30f, -0.05f, t));
            if (jawR != null) jawR.localPosition = new Vector3(0f, 0.10f, Mathf.Lerp(0.30f, 0.05f, t));
        }
    }

    internal static class BearTrap
    {
        /// <summary>
        /// jawL and jawR are the names Trap.Placed looks up under Look. Renaming one here leaves
        /// that jaw unanimated.
        /// </summary>
        public static WeaponModel Trap()
        {
            return new WeaponModel()
                .Box(new Vector3(0f, 0.02f, 0f), new Vector3(0.12f, 0.04f, 0.7f), shadow: true).Paint("gray") // plate
                .Box(new Vector3(0f, 0.10f, -0.30f), new Vector3(0.10f, 0.16f, 0.04f), -55f, shadow: true).Named("jawL")     // jaws start open
                .Box(new Vector3(0f, 0.10f, 0.30f), new Vector3(0.10f, 0.16f, 0.04f), 55f, shadow: true).Named("jawR");
        }

        public static WeaponDefinition Define()
        {
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, -0.06f, -0.05f),
                Muzzle = new Vector3(0f, 0.04f, 0.4f)
            };
            m.Box(new Vector3(0f, -0.11f, -0.05f), new Vector3(0.05f, 0.20f, 0.05f), shadow: true);
            m.Box(new Vector3(0f, 0.00f, 0.15f), new Vector3(0.12f, 0.04f, 0.6f), shadow: true).Paint("gray");
            m.Box(new Vector3(0f, 0.059f, -0.055f), new Vector3(0.10f, 0.206f, 0.04f), -50f, shadow: true);
            m.Box(new Vector3(0f, 0.059f, 0.355f), new Vector3(0.10f, 0.206f, 0.04f), 50f, shadow: true);
            var r = new WeaponDefinition("arsenal.beartrap", "BEAR TRAP", VanillaWeapon.Shotgun)
            {
                Category = "gadgets",
                Description = "Catches the first enemy who steps in.",
                Rarity = 5,
                Ammo = 2,
                Cooldown = 0.5f,
                Model = m,
                Behaviour = typeof(BearTrapBehaviour)
            };
            r.Stats.Add("DAMAGE", "18 + HOLD");
            return r;
        }
    }

    internal sealed class BearTrapBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            Vector3 spot = Players.Center(Owner) + new Vector3(0f, 0f, Aim.z >= 0f ? 1.1f : -1.1f);
            var t = Deployable.Place<Trap>(Owner, spot, BearTrap.Trap(), offset: new Vector3(0f, 0.06f, 0f));
            t.ArmTime = 0.8f;
            t.Life = 40f;
            t.TriggerRadius = 0.55f;
            t.MaxPerOwner = 2;
            Sounds.Play(Owner, Snd.Clank, 0.8f);
            return true;
        }
    }

    // ---- wall builder ------------------------------------------------------

    // A wall that rises where you stand, faster than a run, and goes back down
    // again.
    internal sealed class RisingWall : MonoBehaviour
    {
        private float groundY;
        private float born;
        private Controller owner;

        /// <summary>
        /// Call this right after AddComponent. born marks the start of the rise, and groundY is
        /// where the wall's base ends up when fully raised.
        /// </summary>
        public void Init(float ground, Controller by)
        {
            groundY = ground;
            born = Time.time;
            owner = by;
        }

        private void Update()
        {
            float t = Time.time - born;
            // lifts in a fifth of a second: faster than anyone walks, slow for a rocket
            float rise = Mathf.Clamp01(t / 0.18f);
            float fall = Mathf.Clamp01((t - WallBuilder.Life) / 0.25f);
            // rise takes 0.18 s. fall stays 0 until WallBuilder.Life and then reaches 1 over 0.25
            // s. With Height 2.6 and groundY 0, y is -1.3 at t = 0 (fully buried), +1.3 from t =
            // 0.18 to 5 (base on the ground), and -1.3 again at t = 5.25, when the next lines
            // destroy it.
            float y = groundY - WallBuilder.Height * 0.5f + WallBuilder.Height * (rise - fall);
            Vector3 at = transform.position; at.y = y; transform.position = at;
            // The crumble sound can only play in the first 0.025 s of the fall, with a 30% chance
            // on each frame in that window.
            if (fall > 0f && fall < 0.1f && Random.value < 0.3f)
                Sounds.Play(owner, Snd.Crumble, 0.4f);
            if (fall >= 1f) Object.Destroy(gameObject);
        }
    }

    internal static class WallBuilder
    {
        /// <summary>
        /// Height and Width become the cube's y and z scale in WallBuilderBehaviour. Height also
        /// sets how deep RisingWall buries the wall and how far it rises. Life is the time from
        /// spawn until it starts to sink.
        /// </summary>
        public const float Height = 2.6f;
        public const float Width = 0.5f;
        public const float Life = 5f;

        public static WeaponDefinition Define()
        {
            Color concrete = new Color(0.55f, 0.32f, 0.22f);
            WeaponModel m = new WeaponModel
            {
                Grip = new Vector3(0f, -0.06f, -0.05f),
                Muzzle = new Vector3(0f, 0.04f, 0.45f)
            };
            m.Box(new Vector3(0f, -0.135f, -0.06f), new Vector3(0.07f, 0.21f, 0.08f), shadow: true);
            m.Box(new Vector3(0f, 0.03f, 0.12f), new Vector3(0.12f, 0.16f, 0.5f), shadow: true);
            m.Box(new Vector3(0f, 0.151f, 0.12f), new Vector3(0.13f, 0.107f, 0.22f), shadow: true,
                color: concrete);                                        // the brick behind the fingers
            m.Box(new Vector3(0f, 0.04f, 0.394f), new Vector3(0.10f, 0.20f, 0.072f), shadow: true).Paint("gray"); // gloved palm
            var r = new WeaponDefinition("arsenal.wallbuilder", "WALL BUILDER", VanillaWeapon.Shotgun)
            {
                Category = "gadgets",
                Description = "A wall in front of you for five seconds.",
                Rarity = 5,
                Ammo = 3,
                Cooldown = 0.6f,
                Model = m,
                Behaviour = typeof(WallBuilderBehaviour)
            };
            r.Stats.Add("DAMAGE", "");
            return r;
        }
    }

    internal sealed class WallBuilderBehaviour : WeaponBehaviour
    {
        /// <summary>
        /// The material is found once by name among all loaded Materials and then shared by every
        /// wall. While none named WeaponMaterial exists, the search runs again on each attack and
        /// the cube keeps its default material.
        /// </summary>
        private static Material solid;

        public override bool OnAttack()
        {
            // on whichever side you are facing
            float side = Aim.z >= 0f ? 1f : -1f;
            Vector3 spot = Players.Center(Owner) + new Vector3(0f, 0f, side * 1.3f);
            RaycastHit hit;
            // The ground is probed from 0.5 above the spot over a distance of 5. On a hit the wall
            // stands on the hit point; otherwise it stands at the owner's centre height.
            if (Deployable.Ground(spot + Vector3.up * 0.5f, 5f, out hit)) spot = hit.point;

            GameObject w = GameObject.CreatePrimitive(PrimitiveType.Cube);
            w.name = "Built Wall";
            w.AddComponent<RemoveOnLevelChange>();
            // x is forced to 0. The y equals RisingWall's value at t = 0, so the cube does not
            // jump when its first Update runs.
            w.transform.position = new Vector3(0f, spot.y - WallBuilder.Height * 0.5f, spot.z);  // below ground until it rises
            w.transform.localScale = new Vector3(1.2f, WallBuilder.Height, WallBuilder.Width);
            if (solid == null)
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                    if (m.name == "WeaponMaterial") { solid = m; break; }
            if (solid != null) w.GetComponent<Renderer>().sharedMaterial = solid;
            w.AddComponent<RisingWall>().Init(spot.y, Owner);
            Sounds.Play(Owner, Snd.WallUp, 1f);
            Fx.Shake(Vector3.up * 0.3f);
            return true;
        }
    }
}
