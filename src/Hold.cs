using UnityEngine;

namespace Arsenal
{
    // A heavy melee weapon made lighter in the hand: a lighter body that turns back to rest sooner,
    // so the arm can swing it like a sword.
    internal static class Hold
    {
        /// <summary>Share of the base weapon's mass kept in the hand.</summary>
        public const float Mass = 0.6f;

        public static void Lighter(Weapon w)
        {
            if (w == null) return;
            Rigidbody rb = w.GetComponent<Rigidbody>();
            if (rb == null) return;
            rb.mass *= Mass;
            rb.angularDrag = Mathf.Max(rb.angularDrag, 1f);
        }
    }
}
