/*
 * Adds a periodic sparkle to weapon pickups. Rare chains onto a definition's existing
 * ConfigurePickup callback, so a PickupGlint component is attached only when the framework runs
 * that callback on a pickup object. The component then draws a small cross of lines and a flash on
 * one of the pickup's renderers every 1.5 to 2.5 seconds.
 */
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    internal sealed class PickupGlint : MonoBehaviour
    {
        private float nextAt;

        public static WeaponDefinition Rare(WeaponDefinition d)
        {
            // && binds before ||, so a definition is left unchanged when it is null, or when its
            // rarity is above 3 and its category is not "godlike". A rarity 5 "godlike" weapon
            // therefore gets the glint, and a rarity 5 weapon of another category does not.
            if (d == null || d.Rarity > 3 && d.Category != "godlike") return d;
            var before = d.ConfigurePickup;
            d.ConfigurePickup = p =>
            {
                // The earlier callback runs first, and the GetComponent check stops a second wrap
                // from adding a second glint.
                if (before != null) before(p);
                if (p.GetComponent<PickupGlint>() == null) p.AddComponent<PickupGlint>();
            };
            return d;
        }

        /// <summary>
        /// The random first delay keeps pickups enabled in the same frame from glinting in step.
        /// </summary>
        private void OnEnable() { nextAt = Time.time + Random.Range(0.5f, 2f); }

        private void Update()
        {
            if (Time.time < nextAt) return;
            // The timer is rearmed before the network check, so in network matches it keeps
            // ticking but never draws.
            nextAt = Time.time + Random.Range(1.5f, 2.5f);
            if (MatchmakingHandler.IsNetworkMatch) return;
            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            var r = renderers[Random.Range(0, renderers.Length)];
            if (r == null || !r.enabled) return;
            Bounds b = r.bounds;
            // Only y and z come from the renderer's bounds, and x is passed to Fx.Front as zero.
            Vector3 p = Fx.Front(new Vector3(0f, Random.Range(b.min.y, b.max.y),
                Random.Range(b.min.z, b.max.z)));
            float arm = Random.Range(0.28f, 0.4f);
            var col = new Color(1f, 0.97f, 0.85f, 0.9f);
            // The cross lies in the y-z plane, and the forward bar is 0.7 of the vertical one. An
            // arm of 0.3 gives bars 0.6 and 0.42 long.
            Fx.Line("Arsenal Glint", p - Vector3.up * arm, p + Vector3.up * arm, col, 0.05f, 0.4f, 3f, false);
            Fx.Line("Arsenal Glint", p - Vector3.forward * arm * 0.7f, p + Vector3.forward * arm * 0.7f, col, 0.045f, 0.4f, 3f, false);
            Fx.Flash(p, Color.white, 0.4f, 0.25f);
            if (PortalBullets.Bench) Plugin.Log.LogInfo("Glint on " + name + " at " + p);
        }
    }
}
