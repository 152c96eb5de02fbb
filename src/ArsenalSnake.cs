/*
 * Defines a handheld snake-nest weapon and the deployed nest that hatches snakes. AddNest builds
 * the nest shape once for both models: with the snake and a handle for the held weapon, and
 * without the snake for the placed nest. On attack, SnakeNestBehaviour places one Nest 1.2 units
 * along z. Once that nest is armed, Nest.Tick fires up to three vanilla snake balls, each given a
 * SparesOwner component holding the thrower.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal static class SnakeNest
    {
        /// <summary>
        /// These colors are shared by both models because both are built through AddNest.
        /// </summary>
        private static readonly Color Straw = new Color(0.55f, 0.45f, 0.25f);
        private static readonly Color Twig = new Color(0.35f, 0.27f, 0.14f);
        private static readonly Color Egg = new Color(0.9f, 0.9f, 0.8f);
        private static readonly Color Scales = new Color(0.35f, 0.65f, 0.20f);
        private static readonly Color Tongue = new Color(0.85f, 0.15f, 0.15f);

        // The nest, optionally with its snake, so the held weapon and the placed nest
        // share one shape.
        private static void AddNest(WeaponModel m, Vector3 o, bool snake)
        {
            // A straw bowl: twigs around the sides, eggs in the bottom.
            m.Box(o + new Vector3(0f, 0.03f, 0.12f), new Vector3(0.12f, 0.1f, 0.48f), 0f, Straw);
            // The side walls, tilted -25 and +25 degrees at z -0.10 and 0.34, flare out from the
            // ends of the base, which spans about -0.12 to 0.36.
            m.Box(o + new Vector3(0f, 0.1f, -0.10f), new Vector3(0.12f, 0.16f, 0.08f), -25f, Straw);
            m.Box(o + new Vector3(0f, 0.1f, 0.34f), new Vector3(0.12f, 0.16f, 0.08f), 25f, Straw);
            m.Box(o + new Vector3(0f, 0.06f, 0.06f), new Vector3(0.13f, 0.02f, 0.30f), 15f, Twig);
            m.Box(o + new Vector3(0f, 0.04f, 0.20f), new Vector3(0.13f, 0.02f, 0.28f), -12f, Twig);
            m.Ball(o + new Vector3(0f, 0.12f, 0.00f), 0.13f, Egg);
            m.Ball(o + new Vector3(0f, 0.11f, 0.26f), 0.12f, Egg);
            // Returning here leaves only the bowl and the eggs.
            if (!snake) return;

            // The snake itself, head up: a coiled body, a raised head with an eye
            // and a forked tongue.
            m.Ball(o + new Vector3(0f, 0.12f, 0.13f), 0.12f, Scales);
            m.Box(o + new Vector3(0f, 0.22f, 0.15f), new Vector3(0.06f, 0.20f, 0.065f), -15f, Scales);
            m.Box(o + new Vector3(0f, 0.33f, 0.21f), new Vector3(0.08f, 0.07f, 0.15f), 0f, Scales);
            m.Glow(o + new Vector3(-0.045f, 0.345f, 0.24f), new Vector3(0.01f, 0.025f, 0.025f), new Color(1f, 0.9f, 0.2f), 2f);
            m.Box(o + new Vector3(0f, 0.315f, 0.31f), new Vector3(0.02f, 0.012f, 0.070f), 0f, Tongue, false);
            m.Box(o + new Vector3(0f, 0.325f, 0.35f), new Vector3(0.02f, 0.012f, 0.04f), -35f, Tongue, false);
            m.Box(o + new Vector3(0f, 0.305f, 0.35f), new Vector3(0.02f, 0.012f, 0.04f), 35f, Tongue, false);
        }

        public static WeaponModel Nest()
        {
            var m = new WeaponModel();
            // The -0.13 offset moves the base's center from z 0.12 to about -0.01, centering the
            // bowl on the placed object.
            AddNest(m, new Vector3(0f, 0f, -0.13f), false);
            return m;
        }

        public static WeaponDefinition Define()
        {
            // The nest held in the hand, with its snake.
            var m = new WeaponModel { Grip = new Vector3(0f, -0.06f, -0.05f), Muzzle = new Vector3(0f, 0.05f, 0.35f) };
            m.Box(new Vector3(0f, -0.1f, -0.05f), new Vector3(0.06f, 0.16f, 0.06f), 0f);
            // The offset's y of -0.02 matches the top of the handle box (-0.1 + 0.16 / 2), so the
            // bowl rests on the handle.
            AddNest(m, new Vector3(0f, -0.02f, -0.05f), true);

            return new WeaponDefinition("arsenal.snakenest", "SNAKE NEST", VanillaWeapon.Shotgun)
            {
                Category = "snake",
                Description = "Hatches snakes that hunt everyone but you.",
                Stats = { { "DAMAGE", "SNAKES" } },
                Rarity = 3,
                Ammo = 1,
                Cooldown = 0.5f,
                Model = m,
                Behaviour = typeof(SnakeNestBehaviour)
            };
        }
    }

    internal sealed class SnakeNestBehaviour : WeaponBehaviour
    {
        public override bool OnAttack()
        {
            // Only the sign of the aim's z picks the side: the nest goes 1.2 units in front or
            // behind, at the owner's center height.
            var place = Players.Center(Owner) + new Vector3(0f, 0f, Aim.z >= 0f ? 1.2f : -1.2f);
            // Uses the snakeless model, so the placed nest shows no snake while the held weapon
            // does.
            var nest = Deployable.Place<Nest>(Owner, place, SnakeNest.Nest(), true, new Vector3(0f, 0.3f, 0f));
            nest.ArmTime = 1.2f;
            // Hatches land at 0, 0.35 and 0.7 seconds after arming, which fits in the 1.3 seconds
            // between ArmTime and Life.
            nest.Life = 2.5f;
            nest.TriggerRadius = 0f;            // time only
            nest.MaxPerOwner = 1;
            Sounds.Play(Owner, Snd.Toss, 1f);
            return true;
        }
    }

    // Once armed, hatches up to three snakes, one every 0.35 seconds.
    internal sealed class Nest : Deployable
    {
        /// <summary>
        /// Counts hatch attempts; Tick does nothing once it reaches three.
        /// </summary>
        private int hatched;
        /// <summary>
        /// Time of the next allowed hatch; starting at 0 lets the first snake come on the first
        /// armed tick.
        /// </summary>
        private float next;

        protected override void Tick()
        {
            if (!Armed || hatched >= 3 || Time.time < next) return;
            // The timer and count advance before firing, so a hatch whose shot comes back null
            // still uses up one of the three.
            next = Time.time + 0.35f;
            hatched++;

            // Straight up out of the nest, with a little spread.
            var dir = new Vector3(0f, 1f, Random.Range(-0.6f, 0.6f)).normalized;
            var shot = GameShots.Fire(VanillaWeapon.SnakeBall, Owner, transform.position + Vector3.up * 0.3f, dir);
            // With a null shot, no SparesOwner is added, but the sound and flash below still play.
            if (shot != null) shot.AddComponent<SparesOwner>().Owner = Owner;

            Sounds.Play(Owner, Snd.Pop, 0.8f);
            Fx.Flash(transform.position + Vector3.up * 0.25f, new Color(0.6f, 1f, 0.4f), 0.6f, 0.12f);
        }
    }
}
