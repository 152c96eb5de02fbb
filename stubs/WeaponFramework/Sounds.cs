// Small working replacement for WeaponFramework's sound player (Sounds, SoundKind): short-lived AudioSource objects, written from its callers.
using UnityEngine;

namespace WeaponFramework
{
    public enum SoundKind { Shoot, Draw, Hit, Swing }

    public static class Sounds
    {
        /// <summary>Plays a clip at the player (or the world origin): a short-lived AudioSource object.</summary>
        public static void Play(Controller who, AudioClip clip, float volume = 1f)
        {
            if (clip == null) return;
            Vector3 at = Vector3.zero;
            if (who != null) at = Players.Center(who);
            var go = new GameObject("WF Sound " + clip.name);
            go.transform.position = at;
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.Play();
            Object.Destroy(go, Mathf.Max(0.1f, clip.length + 0.1f));
        }

        /// <summary>Plays a vanilla weapon's own sound of that kind.</summary>
        public static void Play(Controller who, VanillaWeapon weapon, SoundKind kind = SoundKind.Shoot, float volume = 1f)
        {
            Play(who, Pick(ClipsOf(weapon, kind)), volume);
        }

        internal static AudioClip[] ClipsOf(VanillaWeapon weapon, SoundKind kind)
        {
            int i = Vanilla.Index(weapon);
            if (i < 0 || i >= Weapons.Held.Count || Weapons.Held[i] == null) return null;
            GameObject held = Weapons.Held[i];
            Weapon w = held.GetComponent<Weapon>();
            if (kind == SoundKind.Hit)
            {
                PunchForce pf = held.GetComponent<PunchForce>();
                if (pf != null && pf.clips != null && pf.clips.Length > 0) return pf.clips;
                if (w != null && w.projectile != null)
                {
                    ProjectileCollision pc = w.projectile.GetComponentInChildren<ProjectileCollision>(true);
                    if (pc != null && pc.clips != null && pc.clips.Length > 0) return pc.clips;
                }
            }
            return w != null ? w.clips : null;
        }

        internal static AudioClip Pick(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;
            return clips[Random.Range(0, clips.Length)];
        }
    }
}
