using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Arsenal.Tests
{
    public sealed class LooksTests : HostTest
    {
        private readonly HostFixture fixture;
        public LooksTests(HostFixture f) : base(f) { fixture = f; }

        private static object Static(string type, string member, params object[] args)
        {
            System.Type t = typeof(Plugin).Assembly.GetType("Arsenal." + type);
            FieldInfo f = t.GetField(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return f != null ? f.GetValue(null) : t.GetMethod(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        }

        private static bool Has(Component c, string type) => c.GetComponents<Component>().Any(x => x.GetType().Name == type);

        private static Renderer Part(Component root, string name) =>
            root.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == name && r.enabled);

        private WeaponPickUp Pickup(string id) => All<WeaponPickUp>().First(p => Example.Host.IdOf(p.id) == id);

        // Steps the engine frame by frame for that long and counts the sources that played the player's sound.
        private int Heard(string sound, float seconds)
        {
            var seen = new HashSet<AudioSource>();
            for (float t = 0f; t <= seconds; t += UnityEngine.Frames.FrameSeconds)
            {
                seen.UnionWith(All<AudioSource>().Where(a => a.clip != null && a.clip.name == "arsenal " + sound));
                UnityEngine.Frames.Step();
            }
            return seen.Count;
        }

        // P1: every Snd clip is built at start; the personal bat_hit.wav (800 samples) replaces BatHit and is logged.
        [Fact]
        public void SoundsAreBuiltAndAPersonalSoundReplacesItsClip()
        {
            var clips = typeof(Plugin).Assembly.GetType("Arsenal.Snd").GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(AudioClip)).ToDictionary(f => f.Name, f => (AudioClip)f.GetValue(null));
            Assert.All(clips.Values, c => Assert.True(c != null && c.samples > 0));
            Assert.Equal(800, clips["BatHit"].samples);
            Assert.Contains(fixture.StartLog, l => l.Contains("Personal sound for BatHit."));
            Assert.Equal(44100, clips["Whoosh"].frequency);
        }

        // P1: beep.wav is 8-bit, not a 16-bit PCM WAV: refused with a warning, the synthesized Beep stays.
        [Fact]
        public void ABadWavIsRefusedAndTheSynthesizedClipStays()
        {
            var beep = (AudioClip)Static("Snd", "Beep");
            Assert.Equal("Arsenal beep", beep.name);
            Assert.Contains(fixture.StartLog, l => l.Contains("Couldn't load the sound beep: expected a 16-bit PCM WAV"));
            Assert.DoesNotContain(fixture.StartLog, l => l.Contains("Personal sound for Beep."));
        }

        // P2: the player's pictures replace the 3D looks of the apple and the warp pearl (only the picture is
        // drawn); the burger, which has none, keeps its model.
        [Fact]
        public void PrivatePicturesReplaceTheDefaultLooks()
        {
            Run("pickup arsenal.apple 1 -1", "pickup arsenal.warppearl 1 1", "pickup arsenal.burger 1 5");
            foreach (string id in new[] { "arsenal.apple", "arsenal.warppearl" })
            {
                var drawn = Pickup(id).GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).ToList();
                Assert.Equal("Arsenal picture", Assert.Single(drawn).name);
            }
            var burger = Pickup("arsenal.burger").GetComponentsInChildren<MeshRenderer>(true);
            Assert.DoesNotContain(burger, r => r.name == "Arsenal picture");
            Assert.Contains(burger, r => r.enabled);
        }

        // P2 (Extrude): a picture keeps its shape: the 32x16 chicken at 0.55 high is twice as wide as high,
        // the 16x16 apple (15 of 16 pixels drawn each way) at 0.55 * 1.3 is square.
        [Fact]
        public void PicturesKeepTheirShapeAndSize()
        {
            Run("pickup arsenal.chicken 2 -1", "pickup arsenal.apple 2 1");
            Bounds chicken = Part(Pickup("arsenal.chicken"), "Arsenal picture").bounds;
            Assert.Equal(0.55f, chicken.size.y, 2);
            Assert.Equal(1.1f * 31f / 32f, chicken.size.z, 2);
            Bounds apple = Part(Pickup("arsenal.apple"), "Arsenal picture").bounds;
            Assert.Equal(0.715f * 15f / 16f, apple.size.y, 2);
            Assert.Equal(0.715f * 15f / 16f, apple.size.z, 2);
        }

        // P2: a missing picture is cached as missing: a burger.png written after start is not read.
        [Fact]
        public void AMissingPictureIsCachedAsMissing()
        {
            string path = Path.Combine(HostFixture.Root, "config", "Arsenal", "Sprites", "burger.png");
            File.WriteAllBytes(path, Files.Png(16, 16));
            try
            {
                Run("pickup arsenal.burger 1 0");
                Assert.Null(Part(Pickup("arsenal.burger"), "Arsenal picture"));
            }
            finally { File.Delete(path); }
        }

        // L1: the held bow is drawn flat and shows the pull frames while drawn; each shot is a pixel arrow (the
        // bow's own projectile stays the stock one); the dropped bow is flat too.
        [Fact]
        public void PixelBow()
        {
            Run("give P1 Bow", "aim P1 0 1");
            Renderer flat = Part(Held(P1), "Arsenal flat picture");
            Assert.NotNull(flat);
            Assert.Same(Static("Private", "Sprite", "bow"), flat.sharedMaterial.mainTexture);
            P1.PlayerActions.Attack.IsPressed = true;
            Run("wait 1.2");
            Assert.Same(Static("Private", "Sprite", "bow_pulling_2"), flat.sharedMaterial.mainTexture);
            P1.PlayerActions.Attack.IsPressed = false;
            Run("wait 0.04");
            Assert.NotNull(Part(All<ProjectileCollision>().Single(), "Arsenal flat picture"));
            Assert.Null(Part(Held(P1).projectile.transform, "Arsenal flat picture"));
            Run("drop P1");
            Assert.NotNull(Part(Pickup("Bow"), "Arsenal flat picture"));
        }

        // L2: the held shield is the pixel slab; a pistol shot that hits it is blocked with the shield_block sound.
        [Fact]
        public void PixelShieldAndItsBlockSound()
        {
            Run("give P2 Shield", "give P1 Pistol", "aim P1 0 1");
            Assert.NotNull(Part(Held(P2), "Arsenal pixel shield"));
            P1.PlayerActions.Attack.IsPressed = true;
            Run("wait 0.02");
            P1.PlayerActions.Attack.IsPressed = false;
            Assert.Equal(1, Heard("shield_block", 0.3f));
            Assert.Equal(100f, Health(P2));
        }

        // L2: the shotgun's pellets hitting the shield at once are one block: one sound.
        [Fact]
        public void PelletsAtOnceAreOneBlockSound()
        {
            Run("give P2 Shield", "give P1 Shotgun", "aim P1 0 1");
            P1.PlayerActions.Attack.IsPressed = true;
            Run("wait 0.02");
            P1.PlayerActions.Attack.IsPressed = false;
            Assert.Equal(1, Heard("shield_block", 0.3f));
        }

        // L3: in the menu's preview pane pictured weapons stand still facing the camera (the bow, with its flat
        // picture, and the shield slab) while others spin; the sniper's laser is hidden in the copy only.
        [Fact]
        public void PreviewPane()
        {
            Assert.Matches("spin y=0.0 .*Arsenal flat picture", Run("preview Bow"));
            Assert.Contains("Arsenal pixel shield", Run("preview Shield"));
            string sniper = Run("preview Sniper");
            Assert.Contains("LaserSight(hidden)", sniper);
            Assert.DoesNotContain("spin y=0.0", sniper);
            Assert.True(Weapons.Held[5].transform.Find("LaserSight").gameObject.activeSelf);
        }

        // L4: picking up a pixel-look weapon pops (the bow), a plain one does not (the pistol).
        [Fact]
        public void PickupPop()
        {
            Run("give P1 Bow");
            Assert.Equal(1, Heard("mc_pop", 0f));
            Run("wait 0.3", "give P2 Pistol");
            Assert.Equal(0, Heard("mc_pop", 0f));
        }

        // L4: McSteady settles pixel-look pickups near the ground: the bow pickup's fall is damped, the pistol's not.
        [Fact]
        public void PixelPickupsAreSettled()
        {
            Run("pickup Bow 1.2 -1", "pickup Pistol 1.2 1", "wait 0.2");
            Assert.True(Pickup("Bow").transform.position.y > 1.1f);
            Assert.True(Pickup("Pistol").transform.position.y < 1.05f);
        }

        // L4: PickupPhysics strips the game's bouncy material from an Arsenal pickup: dropped, it lands without the
        // bounce that a vanilla one has.
        [Fact]
        public void ArsenalPickupsLandWithoutBouncing()
        {
            Run("pickup arsenal.handcannon 2 -1", "pickup Revolver 2 1");
            Rigidbody arsenal = Pickup("arsenal.handcannon").GetComponent<Rigidbody>(), vanilla = Pickup("Revolver").GetComponent<Rigidbody>();
            float arsenalUp = 0f, vanillaUp = 0f;
            for (int i = 0; i < 60; i++)
            {
                UnityEngine.Frames.Step();
                arsenalUp = Mathf.Max(arsenalUp, arsenal.velocity.y);
                vanillaUp = Mathf.Max(vanillaUp, vanilla.velocity.y);
            }
            Assert.True(vanillaUp > 1f, "the vanilla pickup bounced up at " + vanillaUp);
            Assert.True(arsenalUp < 0.1f, "the Arsenal pickup bounced up at " + arsenalUp);
        }

        // L5: a held Arsenal weapon gets Steady, a vanilla one not; the hand holds weapons as free bodies sprung to
        // the aim, so after the same knock the railgun's wobble dies out much faster than the vanilla sniper's.
        [Fact]
        public void HeldArsenalWeaponSpinIsDamped()
        {
            Run("give P2 Pistol");
            Assert.False(Has(Held(P2), "Steady"));
            Run("give P2 Sniper", "give P1 arsenal.railgun", "wait 0.3");
            Assert.False(Has(Held(P2), "Steady"));
            Rigidbody arsenal = Held(P1).GetComponent<Rigidbody>(), vanilla = Held(P2).GetComponent<Rigidbody>();
            Assert.False(arsenal.isKinematic);   // the game holds weapons as free bodies
            // The same knock on both: a pitch spin in the play plane.
            arsenal.angularVelocity = vanilla.angularVelocity = new Vector3(6f, 0f, 0f);
            float a = 0f, v = 0f;
            for (int i = 0; i < 15; i++)
            {
                Run("wait 0.02");
                if (i >= 3) { a = Mathf.Max(a, arsenal.angularVelocity.magnitude); v = Mathf.Max(v, vanilla.angularVelocity.magnitude); }
            }
            Assert.True(v > 1f, "the vanilla weapon still wobbles: " + v);
            Assert.True(a < v * 0.4f, "arsenal " + a + " vs vanilla " + v);
            // The wobble settles back onto the aim.
            Run("wait 1");
            Assert.True(Vector3.Angle(Held(P1).transform.forward, new Vector3(0f, 0f, 1f)) < 2f);
            Assert.True(Vector3.Angle(Held(P2).transform.forward, new Vector3(0f, 0f, -1f)) < 2f);
        }

        // L6: pickups of rarity 3 or lower glint (the railgun, 3), rarer-weighted ones do not (the marksman, 4).
        [Fact]
        public void RarePickupsGlint()
        {
            Run("pickup arsenal.railgun 1 -1");
            bool glint = false;
            for (int i = 0; i < 120 && !glint; i++) { Run("wait 0.02"); glint = All<LineRenderer>().Any(l => l.name == "Arsenal Glint"); }
            Assert.True(glint);
            Run("level", "pickup arsenal.marksman 1 -1", "wait 2.5");
            Assert.False(Has(Pickup("arsenal.marksman"), "PickupGlint"));
        }
    }
}
