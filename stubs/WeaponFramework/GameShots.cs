// Small working replacement for WeaponFramework's GameShots (private copies of the game's bullet prefabs, and firing live game bullets), written from its callers.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaponFramework
{
    public static class GameShots
    {
        private static readonly Dictionary<string, GameObject> copies = new Dictionary<string, GameObject>();

        /// <summary>
        /// A private copy (an asset, cached by id) of the vanilla weapon's bullet prefab, with tweak
        /// applied once to each ProjectileCollision in it (and its RayCastForward, which may be null).
        /// The stock prefab is left untouched. Null when the weapon has no bullet.
        /// </summary>
        public static GameObject Copy(VanillaWeapon source, string id, Action<ProjectileCollision, RayCastForward> tweak)
        {
            string key = id ?? ("vanilla." + source);
            GameObject cached;
            if (copies.TryGetValue(key, out cached) && cached != null) return cached;

            GameObject proto = Bullet(source);
            if (proto == null) return null;

            // Copied while inactive so the copy runs no messages before it becomes an asset.
            bool wasActive = proto.activeSelf;
            GameObject copy;
            proto.SetActive(false);
            try { copy = Object.Instantiate(proto); }
            finally { proto.SetActive(wasActive); }
            Resources.MakeAsset(copy);
            copy.name = proto.name + " " + key;
            copy.SetActive(wasActive);

            if (tweak != null)
            {
                foreach (ProjectileCollision pc in copy.GetComponentsInChildren<ProjectileCollision>(true))
                {
                    RayCastForward rc = pc.GetComponent<RayCastForward>();
                    if (rc == null) rc = copy.GetComponentInChildren<RayCastForward>(true);
                    tweak(pc, rc);
                }
            }
            copies[key] = copy;
            return copy;
        }

        /// <summary>A live bullet of the vanilla weapon, owned by owner, or null when it has none.</summary>
        public static GameObject Fire(VanillaWeapon source, Controller owner, Vector3 from, Vector3 dir)
        {
            return Fire(Bullet(source), owner, from, dir);
        }

        /// <summary>A live copy of a bullet prefab at from, facing dir, owned by owner (null without a prefab).</summary>
        public static GameObject Fire(GameObject prototype, Controller owner, Vector3 from, Vector3 dir)
        {
            if (prototype == null) return null;
            if (dir.sqrMagnitude < 1e-8f) dir = Vector3.forward;
            GameObject shot = Object.Instantiate(prototype, from, Quaternion.LookRotation(dir.normalized));
            foreach (ProjectileCollision pc in shot.GetComponentsInChildren<ProjectileCollision>(true))
                pc.owner = owner;
            return shot;
        }

        /// <summary>The stock bullet prefab of a vanilla weapon (Weapon.projectile of its held prefab).</summary>
        internal static GameObject Bullet(VanillaWeapon source)
        {
            int index = Vanilla.Index(source);
            if (index < 0 || index >= Weapons.Held.Count) return null;
            GameObject held = Weapons.Held[index];
            if (held == null) return null;
            Weapon w = held.GetComponent<Weapon>();
            if (w == null) w = held.GetComponentInChildren<Weapon>(true);
            return w != null ? w.projectile : null;
        }
    }
}
