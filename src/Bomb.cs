using System;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Anything with a fuse: drops under gravity, bounces off what it hits, and runs out
    // on its own. When it goes off it runs OnFuse once.
    internal sealed class Bomb : Projectile
    {
        public Action<Bomb> OnFuse;
        public float Bounciness;
        public bool ExplodeOnContact;
        public bool ExplodeOnPlayer;
        public bool WhistleWhenFalling;
        public bool BoingSound;
        /// <summary>
        /// The high default means a bomb with no set cap effectively never fuses by bouncing.
        /// </summary>
        public int MaxBounces = 99;
        private int bounces;
        private bool whistled;
        private float spin;

        protected override void Tick(float dt)
        {
            spin += dt * 360f;
            if (!FaceVelocity) // grenades spin, arrows don't
                transform.rotation = Quaternion.Euler(spin, 0f, 0f);
            if (WhistleWhenFalling && !whistled && Velocity.y < -2f)
            {
                // Fires the first time it falls faster than 2, then never again.
                whistled = true;      // whistles once as it comes down
                Sounds.Play(Owner, Snd.Whistle, 0.8f);
            }
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            // Bombs with zero damage still reach the explosion or bounce below.
            if (Damage > 0f) Hits.Damage(Owner, h, Damage, Velocity, Push);
            // Contact and player bombs go off on a player; everything else bounces off
            // a player like a wall.
            if (ExplodeOnContact || ExplodeOnPlayer) { Fuse(); return; }
            // Bouncing off a player keeps only 35% of speed, whatever the bounciness.
            Velocity = -Velocity * 0.35f;
        }

        protected override void OnHitWall(RaycastHit h)
        {
            if (ExplodeOnContact) { Fuse(); return; }
            Bounce(h, Bounciness);
            if (BoingSound) Sounds.Play(Owner, Snd.Boing, 0.5f);
            else Sounds.Play(Owner, Snd.Clink, 0.4f);
            // Counts the bounce after it happens, so a cap of 4 goes off on the fourth wall hit.
            if (++bounces >= MaxBounces) Fuse();
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            if (ExplodeOnContact) { Fuse(); return; }
            rb.AddForceAtPosition(Velocity * 0.5f, h.point, ForceMode.Impulse);
            // Objects reflect straight back, unlike walls, and do not count as bounces.
            Velocity = -Velocity * Bounciness;
        }

        protected override void OnExpire() { Fuse(); }

        /// <summary>
        /// Safe to call from several hits in one frame: a dead bomb returns early and the callback
        /// is cleared before it runs.
        /// </summary>
        public void Fuse()
        {
            if (Dead) return;
            var callback = OnFuse;
            OnFuse = null;
            if (callback != null) callback(this);
            Die();
        }
    }
}
