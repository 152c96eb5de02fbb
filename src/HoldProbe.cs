using System.Collections.Generic;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Bench only (ARSENAL_BENCH=1): once a second, logs how each held Arsenal weapon sits in the
    // hand and how fast it spins, the spin that Steady damps.
    internal sealed class HoldProbe : MonoBehaviour
    {
        public static void Install()
        {
            if (!PortalBullets.Bench) return;
            var go = new GameObject("Arsenal HoldProbe");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<HoldProbe>();
        }

        private float nextAt;

        private void Update()
        {
            if (Time.time < nextAt) return;
            nextAt = Time.time + 1f;
            foreach (Fighting f in Object.FindObjectsOfType<Fighting>())
            {
                Weapon w = f.weapon;
                WeaponInfo info = w != null ? WeaponRegistry.Of(w) : null;
                if (info == null || !info.Id.StartsWith("arsenal.", System.StringComparison.Ordinal)) continue;
                Controller c = f.GetComponent<Controller>();
                Rigidbody rb = w.GetComponent<Rigidbody>();
                Plugin.Log.LogInfo("Hold: P" + (c != null ? c.playerID + 1 : 0) + " " + info.Id
                    + " at " + w.transform.position + " turned " + w.transform.rotation.eulerAngles
                    + " spin " + (rb != null ? rb.angularVelocity.magnitude.ToString("0.00") : "-")
                    + (w.GetComponent<Steady>() != null ? " steadied" : ""));
            }
        }
    }

    // Bench only (ARSENAL_BENCH=1): logs every bounce of an Arsenal pickup, the bounce that McSteady
    // and PickupPhysics settle.
    internal sealed class BounceBench : MonoBehaviour
    {
        public static void Install()
        {
            if (!PortalBullets.Bench) return;
            var go = new GameObject("Arsenal BounceBench");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<BounceBench>();
        }

        private Dictionary<WeaponPickUp, float> lastY = new Dictionary<WeaponPickUp, float>();

        private void FixedUpdate()
        {
            // Rebuilt each step, so pickups that are gone are forgotten.
            var was = lastY;
            lastY = new Dictionary<WeaponPickUp, float>();
            foreach (WeaponPickUp p in Object.FindObjectsOfType<WeaponPickUp>())
            {
                WeaponInfo info = WeaponRegistry.GetByIndex(p.id);
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (info == null || rb == null || !info.Id.StartsWith("arsenal.", System.StringComparison.Ordinal)) continue;
                float y;
                // Falling last step and rising now is a bounce.
                if (was.TryGetValue(p, out y) && y < -0.5f && rb.velocity.y > 0.5f)
                    Plugin.Log.LogInfo("Bounce: " + info.Id + " at " + p.transform.position + " up " + rb.velocity.y.ToString("0.00")
                        + (p.GetComponent<McSteady>() != null ? " steadied" : ""));
                lastY[p] = rb.velocity.y;
            }
        }
    }
}
