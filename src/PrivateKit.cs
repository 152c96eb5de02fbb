using System.Collections.Generic;
using UnityEngine;

namespace Arsenal
{
    // Small helpers shared by the weapons.
    internal static class PrivateKit
    {
        // The named sounds that exist, or null when none of them do.
        public static AudioClip[] Clips(params string[] names)
        {
            List<AudioClip> clips = new List<AudioClip>();
            foreach (string name in names)
            {
                // Missing names are skipped, so the array lists only the sounds that were found.
                AudioClip clip = Private.Sound(name, null);
                if (clip != null) clips.Add(clip);
            }
            // Null instead of an empty array, so callers can fall back with ??.
            return clips.Count > 0 ? clips.ToArray() : null;
        }

        // Seconds since the player last touched the ground (0 when unknown).
        public static float SinceGrounded(Controller c)
        {
            CharacterInformation info = c != null ? c.GetComponent<CharacterInformation>() : null;
            // Without a controller or its info, 0 means it counts as grounded.
            return info != null ? info.sinceGrounded : 0f;
        }
    }
}
