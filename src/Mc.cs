using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WeaponFramework;

namespace Arsenal
{
    // Pictures drawn in the world are flat, like the pixel items in the hand.
    // The 3D shapes that draw them and make them chop things are kept where
    // they are, because doing damage needs their colliders; only their
    // renderers are hidden.
    internal static class Mc
    {
        public const float BowSize = 1.05f;   // body height
        public const float BowAngle = 135f;   // body runs grip to tip, like an item
        public const float ArrowSize = 1.2f;  // shaft length
        public const float ArrowAngle = 45f;  // shaft runs back-up to fwd-down, like the arrow item
        public static readonly Vector2 BowGrip = new Vector2(-0.22f, 0.22f);   // the hand's square
        public static readonly Vector2 ArrowTip = new Vector2(0.375f, 0.375f);

        private static readonly string[] bowNames = { "bow", "bow_pulling_0", "bow_pulling_1", "bow_pulling_2" };
        private static Texture2D[] bow;
        private static bool bowChecked;
        public static Texture2D[] Bow
        {
            get
            {
                // The check runs once: a missing frame leaves Bow null for good, and later calls
                // never look again.
                if (bowChecked) return bow;
                bowChecked = true;
                var frames = new Texture2D[4];
                for (var i = 0; i < 4; i++)
                    if ((frames[i] = Private.Sprite(bowNames[i])) == null) return bow = null;
                return bow = frames;
            }
        }
        public static Texture2D Arrow { get { return Private.Sprite("arrow"); } }

        // A picture in the world: a 3D shape with the picture, kept turned
        // with the thing it shows.
        public static FlatSprite Flat(Transform parent, Texture2D tex, float size, float angle,
                                      Vector2 grip, Vector3 anchorLocal = default(Vector3), bool spin = true)
        {
            // The mesh is made turned by -angle, matching the turn FlatSprite.Show gives a new
            // picture.
            var go = Solid(parent, tex, "Arsenal flat picture", -angle);
            var f = go.AddComponent<FlatSprite>();
            f.Anchor = parent;
            f.AnchorLocal = anchorLocal;
            f.Size = size;
            f.Angle = angle;
            f.Grip = grip;
            f.FollowForward = spin;
            // FlatSprite.Awake has already run during AddComponent, so this reads its own copy,
            // not the shared material.
            f.Material = go.GetComponent<MeshRenderer>().sharedMaterial;
            // Run once now so the picture is placed before the first frame instead of flashing at
            // the parent's origin.
            f.LateUpdate();
            return f;
        }

        // One of those shapes on its own, for booster animations and such.
        public static GameObject Solid(Transform parent, Texture2D tex, string name, float turn = 0f)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Extrude.MeshFor(tex, turn);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Extrude.MaterialFor(tex);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        // A flat quad in the WarpPearl way, for the small burst and fire pictures.
        public static GameObject Quad(Transform parent, Texture2D tex, string name)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            // The quad's collider would join in hits and pushes; only the picture is wanted.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            var r = go.GetComponent<MeshRenderer>();
            // Falls back to a second shader where the first is not in the build.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
            r.sharedMaterial = new Material(shader) { mainTexture = tex };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        // A 3D item shape with its picture put away, so what is shown is the
        // flat picture alone. The shape itself is kept, because switching it
        // off would take its colliders with it.
        public static void HideModel(Transform root)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                // Particle effects, trails and the flat pictures of this mod
                // stay drawn.
                if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer)
                    && r.GetComponent<FlatSprite>() == null && r.GetComponent<Flipbook>() == null) r.enabled = false;
            // Line updaters on the hidden model are switched off too.
            foreach (var sl in root.GetComponentsInChildren<SetLinePositions>(true)) sl.enabled = false;
        }

        // Where the item lives on its shape: "handPosition" where it has one,
        // otherwise the model's own first child.
        public static Transform HandPosition(Transform weapon)
        {
            var hp = weapon.Find("handPosition");
            // A weapon with no children gives null, and callers then use the weapon's own origin.
            if (hp == null && weapon.childCount > 0) hp = weapon.GetChild(0);
            return hp;
        }

        // ----- a strip of frames turning over ------------------------------------

        private static readonly Dictionary<string, Texture2D[]> strips = new Dictionary<string, Texture2D[]>();

        public static Texture2D[] Fire(string name)
        {
            Texture2D[] frames;
            // A null entry is cached too, so a missing or malformed strip is not looked up again.
            if (strips.TryGetValue(name, out frames)) return frames;
            frames = null;
            var tex = Private.Sprite(name);
            // At least two square frames are needed; a picture that is square or wider is not a
            // strip.
            if (tex != null && tex.width > 0 && tex.height >= tex.width * 2)
            {
                var s = tex.width;
                // Any rows left over below the last whole square are dropped, e.g. 16 wide and 40
                // high gives 2 frames.
                var n = tex.height / s;
                frames = new Texture2D[n];
                for (var i = 0; i < n; i++)
                {
                    // Square frames are counted from the top of the strip down,
                    // starting halfway along it.
                    var from = (i + n / 2) % n;
                    var f = new Texture2D(s, s, TextureFormat.RGBA32, false)
                        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    // GetPixels counts rows from the bottom, so square k from the top starts
                    // s*(k+1) up from the bottom edge.
                    f.SetPixels(tex.GetPixels(0, tex.height - s * (from + 1), s, s));
                    f.Apply(false, false);
                    frames[i] = f;
                }
            }
            strips[name] = frames;
            return frames;
        }

        // A strip on its own, beside its wielder and kept facing the camera.
        public static Flipbook FireOn(Transform follow, Vector3 offset, float size, string strip)
        {
            var frames = Fire(strip);
            if (frames == null || follow == null) return null;
            var go = Quad(follow, frames[0], "Arsenal fire");
            // Divided by the parent's scale so the fire is size world units wide whatever its
            // wielder is scaled by.
            go.transform.localScale = Vector3.one * size / Mathf.Max(0.01f, Mathf.Abs(follow.lossyScale.x));
            var f = go.AddComponent<Flipbook>();
            f.Frames = frames;
            f.Follow = follow;
            f.Offset = offset;
            f.Fps = 20f;
            f.Material = go.GetComponent<MeshRenderer>().sharedMaterial;
            return f;
        }

        public const int GlintFrames = 32;
        // Seconds for one full pass of the highlight.
        public const float GlintPeriod = 2.6f;
        // How strong the highlight is laid on.
        private const float Glint = 0.6f;
        private static readonly Dictionary<Texture2D, Texture2D[]> glinted = new Dictionary<Texture2D, Texture2D[]>();

        // 32 frames of one item at 64x64, each with two layers of the glint
        // strip laid over it at different angles and shifted along the cycle.
        public static Texture2D[] Glinted(Texture2D src)
        {
            if (src == null) return null;
            Texture2D[] frames;
            // Cached per source texture; a missing glint strip caches null, and Frames then falls
            // back to the plain picture.
            if (glinted.TryGetValue(src, out frames)) return frames;
            frames = null;
            var strip = Private.Sprite("enchanted_glint_item");
            if (strip != null)
            {
                // Integer division: a 16-wide item gives 4, so each source pixel becomes a 4x4
                // block; items 64 or wider are not shrunk.
                var scale = Mathf.Max(1, 64 / src.width);
                var source = src.GetPixels();
                frames = new Texture2D[GlintFrames];
                var across = Dir(-50f);
                var beside = Dir(10f);
                for (var f = 0; f < GlintFrames; f++)
                {
                    // The offset goes 0 to 31/32, so frame 32 would match frame 0 and the cycle
                    // loops without a jump.
                    var offset = (float)f / GlintFrames;
                    var pixels = new Color[64 * 64];
                    for (var y = 0; y < 64; y++)
                        for (var x = 0; x < 64; x++)
                        {
                            var sx = Mathf.Min(src.width - 1, x / scale);
                            var sy = Mathf.Min(src.height - 1, y / scale);
                            var c = source[sy * src.width + sx];
                            // Fully clear pixels stay clear, so the glint never spills outside the
                            // item's outline.
                            if (c.a <= 0.01f) { pixels[y * 64 + x] = Color.clear; continue; }
                            // The layers travel opposite ways: one sweeps
                            // forward through the cycle and the other back.
                            var u = (x / 64f * across.x - y / 64f * across.y) * 0.5f + offset;
                            var v = (x / 64f * across.y + y / 64f * across.x) * 0.5f;
                            var w = (x / 64f * beside.x - y / 64f * beside.y) * 0.5f - offset;
                            var z = (x / 64f * beside.y + y / 64f * beside.x) * 0.5f;
                            var shine = strip.GetPixelBilinear(Mathf.Repeat(u, 1f), Mathf.Repeat(v, 1f))
                                      + strip.GetPixelBilinear(Mathf.Repeat(w, 1f), Mathf.Repeat(z, 1f));
                            // The item's colour is toned toward a tint of its
                            // brightness, then the highlight is added, capped at 1.
                            var luma = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
                            // A grey pixel with luma 1 becomes 0.855, 0.675, 1.125 before the
                            // glint, so it leans toward blue-violet, and the cap keeps it at 1.
                            c.r = Mathf.Min(1f, c.r * 0.45f + 0.405f * luma + shine.r * Glint);
                            c.g = Mathf.Min(1f, c.g * 0.45f + 0.225f * luma + shine.g * Glint);
                            c.b = Mathf.Min(1f, c.b * 0.45f + 0.675f * luma + shine.b * Glint);
                            pixels[y * 64 + x] = c;
                        }
                    var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    t.SetPixels(pixels);
                    t.Apply(false, false);
                    frames[f] = t;
                    // The glinted frame is given the source's shape, so its mesh matches the plain
                    // item.
                    Extrude.ShapeOf[t] = src;
                }
            }
            glinted[src] = frames;
            return frames;
        }

        private static Vector2 Dir(float deg)
        {
            var r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
        }

        // ----- the bow -----------------------------------------------------------

        public const int BowIndex = 13; // the vanilla bow

        private static GameObject arrowPrefab, arrowFrom;

        // The thrown arrow, drawn as its pixel-art sprite. Cached per source
        // prefab. The effects that are children of the projectile carry on.
        public static GameObject SkinnedArrow(GameObject projectile)
        {
            if (projectile == null || Arrow == null) return projectile;
            // Only the last source prefab is kept; a different projectile builds a new copy.
            if (arrowPrefab != null && arrowFrom == projectile) return arrowPrefab;
            // Built under an inactive holder, so the copy does not run Awake
            // while it is being set up.
            var holder = new GameObject("Arsenal pixel arrows");
            holder.SetActive(false);
            // The holder lives across scene loads, so the cached prefab stays valid for later
            // matches.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var copy = UnityEngine.Object.Instantiate(projectile, holder.transform, false);
            copy.name = projectile.name;
            // The model is hidden before Flat is added, so the new flat picture is not hidden with
            // it.
            HideModel(copy.transform);
            Flat(copy.transform, Arrow, ArrowSize, ArrowAngle, ArrowTip, new Vector3(0f, 0f, 0.16f), true);
            // The pack's bow_hit sounds replace the shipped hit sounds.
            var pc = copy.GetComponent<ProjectileCollision>();
            var hits = Sounds("bow_hit");
            if (pc != null && hits != null) pc.clips = hits;
            // Where the arrow sticks, set to fit the sprite.
            var so = copy.GetComponent<StickyObject>();
            if (so != null) so.offset = -0.15f;
            arrowPrefab = copy;
            arrowFrom = projectile;
            return copy;
        }

        // pack sounds NAME, then NAME_2 .. NAME_9, up to the first one missing
        public static AudioClip[] Sounds(string name)
        {
            var list = new List<AudioClip>();
            var c = Private.Sound(name, null);
            if (c != null) list.Add(c);
            // Stops at the first missing name, so NAME_3 is never looked up when NAME_2 is absent,
            // nor when NAME itself is.
            for (var k = 2; c != null && k < 10; k++)
            {
                c = Private.Sound(name + "_" + k.ToString(), null);
                if (c != null) list.Add(c);
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        // The held item: the bow sprite, held by the same hand square the pixel
        // weapons use, and swapped through the pull frames while it is drawn
        // (BowSprite.Update).
        public static void DressHeldBow(Weapon w)
        {
            // The BowSprite check makes a second call on the same weapon do nothing.
            if (Bow == null || w.GetComponent<BowSprite>() != null) return;
            var hp = HandPosition(w.transform);
            HideModel(w.transform);
            var fs = Flat(w.transform, Bow[0], BowSize, BowAngle, BowGrip, hp != null ? hp.localPosition : Vector3.zero, true);
            var st = w.gameObject.AddComponent<BowSprite>();
            st.Weapon = w;
            st.Flat = fs;
            // bow_shoot in place of the shipped sounds, and bow_draw when the
            // string is first pulled.
            var shoots = Sounds("bow_shoot");
            if (shoots != null) w.clips = shoots;
            st.DrawSound = Private.Sound("bow_draw", null);
            Plugin.Log.LogInfo("Pixel bow look on " + w.name + " (" + w.transform.root.name + ").");
        }

        // A dropped bow: the same flat sprite in place of the pickup's model;
        // an enchanted one also gets the glint.
        public static void DressPickupBow(GameObject p, bool enchanted)
        {
            if (Bow == null || p.GetComponentInChildren<FlatSprite>(true) != null) return;
            HideModel(p.transform);
            // A pickup has no hand, so the grip and anchor are at the pickup's origin, and it
            // turns with its up axis.
            var fs = Flat(p.transform, Bow[0], BowSize, BowAngle, Vector2.zero, Vector3.zero, false);
            // A plain dropped bow gets no BowSprite and keeps frame 0.
            if (enchanted) { var st = p.AddComponent<BowSprite>(); st.Flat = fs; st.Glint = true; }
        }

        // Per-frame lists for a sprite: its glinted frames, or the picture
        // alone, so BowSprite.Update can index by pull stage either way.
        public static Texture2D[][] Frames(Texture2D[] pics, bool glint)
        {
            var all = new Texture2D[pics.Length][];
            for (var i = 0; i < pics.Length; i++)
            {
                var g = glint ? Glinted(pics[i]) : null;
                all[i] = g != null ? g : new[] { pics[i] };
            }
            return all;
        }
    }

    // A flat picture out in the world, like the pixel items in the hand: a
    // 3D shape with the picture, kept upright and turned with the thing it
    // shows.
    internal sealed class FlatSprite : MonoBehaviour
    {
        public Transform Anchor;
        public Vector3 AnchorLocal;
        public float Size = 1f;       // world size of the picture
        public float Angle;           // the picture's turn, degrees
        public Vector2 Grip;          // the grip point on the picture, in picture units
        public bool FollowForward = true; // turn with the anchor's forward; off turns it with the anchor's up
        public float Depth = -0.06f;  // how far in front of the anchor it is drawn
        public Material Material;     // its own copy, so it sets its own picture
        private float roll;
        private bool ownMaterial;

        // Shows another picture, with a shape made to match it.
        public void Show(Texture2D t)
        {
            // Skipped when the picture is already shown, so calling it every frame builds no new
            // meshes.
            if (Material == null || Material.mainTexture == t) return;
            Extrude.SetPicture(Material, t);
            var mf = GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = Extrude.MeshFor(t, -Angle);
        }

        // The shared material is not this plane's alone, so it gets a
        // material of its own.
        private void Awake()
        {
            var mr = GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) return;
            // The copy is taken in Awake, before Mc.Flat reads Material back, so setting the
            // picture on one sprite leaves the others alone.
            Material = new Material(mr.sharedMaterial);
            mr.sharedMaterial = Material;
            ownMaterial = true;
        }

        private void OnDestroy()
        {
            if (ownMaterial && Material != null) Destroy(Material);
        }

        // LateUpdate, so it follows the anchor after it has moved this frame.
        public void LateUpdate()
        {
            if (Anchor == null) return;
            var f = Anchor.forward;
            var u = Anchor.up;
            // Squared length in the Y-Z plane; 0.04 means an axis pointing within about 11.5
            // degrees of X is too close to call a turn.
            var fz = f.y * f.y + f.z * f.z;
            var uz = u.y * u.y + u.z * u.z;
            float toward;
            if (FollowForward && fz > 0.04f) toward = Mathf.Atan2(f.y, -f.z) * Mathf.Rad2Deg;
            else if (uz > 0.04f) toward = Mathf.Atan2(u.y, -u.z) * Mathf.Rad2Deg - 90f;
            else if (fz > 0.04f) toward = Mathf.Atan2(f.y, -f.z) * Mathf.Rad2Deg;
            else toward = roll + Angle;
            // Kept so that when no axis gives a clear direction the last
            // turn is held.
            roll = toward - Angle;
            // The picture always faces along X, and only its roll around X follows the anchor.
            var rot = Quaternion.AngleAxis(toward, Vector3.right) * Quaternion.LookRotation(Vector3.right, Vector3.up);
            // The grip point is placed on the anchor, and the picture is drawn
            // Depth in front of it along X.
            var anchorW = Anchor.TransformPoint(AnchorLocal);
            var local = Quaternion.AngleAxis(-Angle, Vector3.forward) * new Vector3(Grip.x * Size, Grip.y * Size, 0f);
            var p = anchorW - rot * local;
            // X is set apart from the grip offset so every picture sits at the same depth in front
            // of its anchor.
            p.x = anchorW.x + Depth;
            transform.position = p;
            transform.rotation = rot;
            // Size in world units, whatever the parent is scaled by.
            var parent = transform.parent;
            // The floor keeps a zero scale from dividing by zero.
            var lossy = parent != null ? Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x)) : 1f;
            transform.localScale = Vector3.one * (Size / lossy);
        }
    }

    // A strip of square frames turning over in two dimensions (the fire on a
    // booster), drawn in the WarpPearl quad way and kept under its wielder.
    internal sealed class Flipbook : MonoBehaviour
    {
        public Texture2D[] Frames;
        public Transform Follow;
        public Vector3 Offset;
        public float Fps = 20f;
        public Material Material;
        private float start = -1f;

        private void OnDestroy()
        {
            if (Material != null) UnityEngine.Object.Destroy(Material);
        }

        private void LateUpdate()
        {
            if (Frames == null || Frames.Length == 0) return;
            // A random start under one second keeps fires spawned together from flickering in
            // step.
            if (start < 0f) start = Time.time - UnityEngine.Random.value;
            // Frames must be non-empty, which the check above gives, or the modulo would divide by
            // zero.
            Material.mainTexture = Frames[(int)((Time.time - start) * Fps) % Frames.Length];
            if (Follow != null) transform.position = Follow.position + Offset;
            transform.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
        }
    }

    // The bow's picture: still while resting, and stepped through the pull
    // frames while it is drawn.
    internal sealed class BowSprite : MonoBehaviour
    {
        public Weapon Weapon;
        public FlatSprite Flat;
        public bool Glint;          // shown with the enchanted highlight
        private Texture2D[][] frames; // [0] still, [1..3] the pull stages
        public AudioClip DrawSound;       // bow_draw, when the pull starts
        private float shown;
        private bool drawing;

        private void Update()
        {
            // Built on first use, since Bow may still be loading when the sprite is added.
            if (this.frames == null && Mc.Bow != null) this.frames = Mc.Frames(Mc.Bow, Glint);
            var frames = this.frames;
            if (Flat == null || frames == null) return;
            // The shown pull rises smoothly and drops at once on release.
            var a = Weapon != null && Weapon.maxChargeTime > 0f
                ? Mathf.Clamp01(Weapon.currentCharge / Weapon.maxChargeTime) : 0f;
            // At 5 per second, a full pull is shown in about 0.2 seconds.
            shown = a > shown ? Mathf.MoveTowards(shown, a, Time.deltaTime * 5f) : a;
            // Stage thresholds: under 0.04 rests, under 0.45 is stage 1, under 0.85 stage 2, above
            // that stage 3.
            var stage = shown < 0.04f ? 0 : shown < 0.45f ? 1 : shown < 0.85f ? 2 : 3;
            var list = frames[Mathf.Min(stage, frames.Length - 1)];
            // Glinted frames cycle once every 2.6 seconds.
            Flat.Show(list.Length == 1 ? list[0] : list[(int)(Time.time / Mc.GlintPeriod * list.Length) % list.Length]);
            // drawing keeps the sound to once per pull; it resets only when back at rest.
            if (stage > 0 && !drawing) { drawing = true; if (DrawSound != null)
                { var ctl = transform.root.GetComponent<Controller>();
                  if (ctl != null) WeaponFramework.Sounds.Play(ctl, DrawSound, 0.45f); } }
            else if (stage == 0) drawing = false;
        }
    }

    // A pop sound when a weapon with a pixel look is picked up.
    [HarmonyPatch(typeof(Fighting), "PickUpWeapon")]
    internal static class McPickupPop
    {
        private static void Postfix(Fighting __instance, int i, GameObject go)
        {
            // Network matches get no pop.
            if (go == null || MatchmakingHandler.IsNetworkMatch || !Looks(i)) return;
            var pop = Private.Sound("mc_pop", null);
            var ctl = __instance.GetComponent<Controller>();
            if (pop != null && ctl != null) WeaponFramework.Sounds.Play(ctl, pop, 0.8f);
        }

        internal static bool Looks(int index)
        {
            if (index == Mc.BowIndex) return Mc.Bow != null;
            if (index == McShield.Index) return McShield.Texture != null; // the shield, when its picture is there
            var wi = WeaponRegistry.GetByIndex(index); if (wi == null) return false;
            switch (wi.Id)
            {
                case "arsenal.warppearl": return Private.Sprite(WarpPearl.Picture) != null;
                case "arsenal.tiersword": return true; // always pixel
                case "arsenal.enchantedbow": return Mc.Bow != null;
                case "arsenal.apple": return Private.Sprite("apple") != null;
                case "arsenal.cookie": return Private.Sprite("cookie") != null;
            }
            return false;
        }
    }
}
