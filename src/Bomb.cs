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
            this.spin += dt * 360f;
            if (!this.FaceVelocity) // grenades spin, arrows don't
                this.transform.rotation = Quaternion.Euler(this.spin, 0f, 0f);
            if (this.WhistleWhenFalling && !this.whistled && this.Velocity.y < -2f)
            {
                // Fires the first time it falls faster than 2, then never again.
                this.whistled = true;      // whistles once as it comes down
                Sounds.Play(this.Owner, Snd.Whistle, 0.8f);
            }
        }

        protected override void OnHitPlayer(PlayerHit h)
        {
            // Bombs with zero damage still reach the explosion or bounce below.
            if (this.Damage > 0f) Hits.Damage(this.Owner, h, this.Damage, this.Velocity, this.Push);
            // Contact and player bombs go off on a player; everything else bounces off
            // a player like a wall.
            if (this.ExplodeOnContact || this.ExplodeOnPlayer) { this.Fuse(); return; }
            // Bouncing off a player keeps only 35% of speed, whatever the bounciness.
            this.Velocity = -this.Velocity * 0.35f;
        }

        protected override void OnHitWall(RaycastHit h)
        {
            if (this.ExplodeOnContact) { this.Fuse(); return; }
            Bounce(h, this.Bounciness);
            if (this.BoingSound) Sounds.Play(this.Owner, Snd.Boing, 0.5f);
            else Sounds.Play(this.Owner, Snd.Clink, 0.4f);
            // Counts the bounce after it happens, so a cap of 4 goes off on the fourth wall hit.
            if (++this.bounces >= this.MaxBounces) this.Fuse();
        }

        protected override void OnHitObject(Rigidbody rb, RaycastHit h)
        {
            if (this.ExplodeOnContact) { this.Fuse(); return; }
            rb.AddForceAtPosition(this.Velocity * 0.5f, h.point, ForceMode.Impulse);
            // Objects reflect straight back, unlike walls, and do not count as bounces.
            this.Velocity = -this.Velocity * this.Bounciness;
        }

        protected override void OnExpire() { this.Fuse(); }

        /// <summary>
        /// Safe to call from several hits in one frame: a dead bomb returns early and the callback
        /// is cleared before it runs.
        /// </summary>
        public void Fuse()
        {
            if (this.Dead) return;
            var go = this.OnFuse;
            this.OnFuse = null;
            if (go != null) go(this);
            this.Die();
        }
    }
}
