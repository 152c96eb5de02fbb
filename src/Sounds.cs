/*
 * Loads optional user files from a folder under BepInEx's config path: PNG sprites, WAV sounds and
 * a names.txt of key=value overrides. Each sprite and sound lookup is cached by name, misses
 * included, so a file added after the first request is not seen by later calls. Setting
 * ARSENAL_NOPRIVATE to 1 switches the root to a different folder name. Billboard places a loaded
 * picture with its width set by the texture's aspect and adds FaceCamera to it.
 */
using System;
using System.IO;
using UnityEngine;

namespace Arsenal
{
    // A recording under BepInEx/config/Arsenal/Sounds/ plays instead.
    internal static class Private
    {
        /// <summary>
        /// Null entries record names whose file was missing or failed to load, so they are not
        /// retried.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> textures = new System.Collections.Generic.Dictionary<string, Texture2D>();
        private static readonly System.Collections.Generic.Dictionary<string, AudioClip> clips = new System.Collections.Generic.Dictionary<string, AudioClip>();

        private static string Root => Path.Combine(BepInEx.Paths.ConfigPath,
            Environment.GetEnvironmentVariable("ARSENAL_NOPRIVATE") == "1" ? "Arsenal-none" : "Arsenal");

        // Pixel art would blur to soft pixels linearly.
        public static Texture2D Sprite(string name)
        {
            Texture2D t;
            if (textures.TryGetValue(name, out t)) return t;
            t = null;
            try
            {
                string path = Path.Combine(Path.Combine(Root, "Sprites"), name + ".png");
                if (File.Exists(path))
                {
                    // Created with mipmaps, and LoadImage replaces the 2x2 size with the image's
                    // own.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!t.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(t); t = null; }
                    else
                    {
                        // Images up to 64 by 64 are treated as pixel art: point filtering and no
                        // mipmaps, on a copy made without them. Larger ones get trilinear filtering
                        // and 4x anisotropy.
                        bool pixel = t.width <= 64 && t.height <= 64;
                        if (pixel)
                        {
                            Texture2D flat = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
                            // GetPixels with no arguments reads mip level 0, so the copy holds the
                            // full-size image.
                            flat.SetPixels(t.GetPixels());
                            UnityEngine.Object.Destroy(t);
                            t = flat;
                        }
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.filterMode = pixel ? FilterMode.Point : FilterMode.Trilinear;
                        if (!pixel) t.anisoLevel = 4;
                        // Mipmaps are rebuilt only for the larger images, since the pixel copy has
                        // none.
                        t.Apply(!pixel);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the picture for " + name + ": " + e.Message); t = null; }
            textures[name] = t;
            return t;
        }

        public static AudioClip Sound(string name, AudioClip fallback = null)
        {
            AudioClip c;
            // A cached miss still returns the caller's fallback, which can differ between calls,
            // so only the loaded clip is cached.
            if (clips.TryGetValue(name, out c)) return c ?? fallback;
            c = null;
            try
            {
                string path = Path.Combine(Path.Combine(Root, "Sounds"), name + ".wav");
                // FromBytes throws for a file that is not 16-bit. The exception is caught below
                // and the name cached as a miss.
                if (File.Exists(path)) c = Recorded.FromBytes(File.ReadAllBytes(path), name);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't load the sound " + name + ": " + e.Message); c = null; }
            clips[name] = c;
            return c ?? fallback;
        }

        private static System.Collections.Generic.Dictionary<string, string> names;
        public static string Name(string key, string fallback = null)
        {
            // names.txt is read once, on the first call. If reading throws, the dictionary is kept
            // empty or partly filled.
            if (names == null)
            {
                names = new System.Collections.Generic.Dictionary<string, string>();
                try
                {
                    string path = Path.Combine(Root, "names.txt");
                    if (File.Exists(path))
                        foreach (string raw in File.ReadAllLines(path))
                        {
                            string line = raw.Trim();
                            int i = line.IndexOf('=');
                            // Blank lines, lines starting with #, and lines with no key before =
                            // are skipped, and later duplicates overwrite earlier ones. "bow =
                            // Long Bow" maps bow to "Long Bow".
                            if (line.Length > 0 && line[0] != '#' && i > 0) names[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                        }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't read names.txt: " + e.Message); }
            }
            string s;
            // An empty value falls back the same way as a missing key.
            return names.TryGetValue(key, out s) && s.Length > 0 ? s : fallback;
        }

        public static GameObject Billboard(Transform parent, Texture2D tex, float height, Vector3 localOffset)
        {
            var g = Mc.Solid(parent, tex, "Arsenal picture", 0f);
            g.transform.localPosition = localOffset;
            // Width is height times the aspect ratio, so a 32x16 picture at height 1 is 2 wide.
            // Max(1, ...) guards against a zero height.
            g.transform.localScale = new Vector3(height * tex.width / Mathf.Max(1, tex.height), height, height);
            g.AddComponent<FaceCamera>();
            return g;
        }
    }

    internal sealed class FaceCamera : MonoBehaviour
    {
        /// <summary>
        /// Runs after the Update calls each frame and sets a fixed world rotation, with forward
        /// along +x, whatever the parent's rotation.
        /// </summary>
        private void LateUpdate() { transform.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up); }
    }
}
