/*
 * Adds an alt fire that spends up to two shells in one press, with a push against the aim and
 * effects.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Alt fire: both barrels at once, with a hard kick back against the aim.
    internal sealed class DoubleBarrelBehaviour : WeaponBehaviour
    {
        public override void OnAltPressed()
        {
            var f = Fighting;
            if (f == null || !IsHeld || f.counter <= Weapon.cd || AmmoLeft <= 0) return;
            // With one shell left, only one Shoot runs and one shell is used.
            var shells = Mathf.Min(2, AmmoLeft);

            Weapon.Shoot(null, false, default(Vector3), default(Vector3), ushort.MaxValue);
            if (shells > 1) Weapon.Shoot(null, false, default(Vector3), default(Vector3), ushort.MaxValue);

            ResetCooldown();
            // Below zero, the counter sits further under Weapon.cd than a reset to zero, and the
            // gate above checks exactly that.
            f.counter = -0.25f;

            var aim = Aim;
            Moves.Push(Owner, -aim * 10f);
            Fx.Shake(aim);
            Fx.Flash(Muzzle, new Color(1f, 0.75f, 0.35f), 1.3f, 0.1f);
            UseAmmo(shells);
        }
    }
}
