/*
 * Builds the game's sounds and publishes each one as a public static AudioClip field. Make fills
 * the fields in three passes that each overwrite the last. First it synthesizes clips with chained
 * Synth calls. Then it lets a clip from Recorded.Load replace each one, and finally it lets a clip
 * from Private.Sound replace whatever is there. So a personal sound wins over a recording, and a
 * recording wins over a synthesized clip. Some fields, such as BoltHit, HeavyWhoosh, Eat, Heal,
 * Warp and the portal sounds, have no synthesized clip. They borrow another field's clip as it
 * stands at that moment, so the order of assignments matters.
 */
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Arsenal {
    internal static class Snd {
        /// <summary>
        /// These fields are set by Make and hold null until it has run.
        /// </summary>
        public static AudioClip Whoosh, BatHit, HomeRun, ChargeDing;
        public static AudioClip HarpoonFire, HarpoonHit, Reel, StickyFire;
        public static AudioClip Squelch, Beep, Click;
        public static AudioClip RailCharge, RailFire, Zap;
        public static AudioClip Toss, MineArm, Swap, Fizzle, GrappleFire, Clank;
        public static AudioClip Spin, Catch, Bonk, Ricochet, Grab, PanGrab, Eat, Heal, Warp;
        public static AudioClip PortalShot, PortalOpen, PortalPass;
        /// <summary>
        /// BoltHit, like HeavyWhoosh, Eat, Heal, Warp and the three portal clips, is never
        /// synthesized. Without a recording or personal sound it reuses another field's clip.
        /// </summary>
        public static AudioClip BoltHit;
        public static AudioClip HeavyWhoosh, Lever, Rattle, WaterLoop, Splash, Whine;
        public static AudioClip LaserZap, RocketLoop, JetLoop, Snap, WallUp, Crumble;
        public static AudioClip FlareShot, Hiss, Pfft, FlakShot, FlakBurst, NailShot;
        public static AudioClip Clink, Whistle, Hum, Launch, MagnetLoop;
        public static AudioClip Cannon, Twang, Thunk, AirBlast, SawLoop, SawRev, Slam, Boing, Punch, Crackle, Blow, Pop, Deploy;
        /// <summary>Any sound can have a better version: a recorded or personal sound named for it replaces the
        /// synthesized one, which stays whenever such a sound is missing.</summary>
        public static void Make() {
            // Each sound is built by chaining layer calls on a fresh Synth and ending with Clip,
            // which is given the sound's name. Clip's later arguments are optional, as calls with
            // one, two and three arguments show.
            Whoosh = new Synth(0.30f).Noise(0, 0.28f, 1f, 0.05f, 0.07f, 1800, 500, 150)
                .Clip("whoosh", 0.6f);
            BatHit = new Synth(0.35f).Noise(0, 0.04f, 1f, 0.001f, 0.012f, 6000, 2500, 1200)
                .Thump(0, 0.9f, 170, 70, 0.05f).Ring(0, 0.3f, 0.35f, 820, 0.06f)
                .Clip("bat hit");
            HomeRun = new Synth(0.9f).Noise(0, 0.05f, 1f, 0.001f, 0.015f, 9000, 3000, 1500)
                .Thump(0, 1f, 200, 60, 0.07f).Ring(0, 0.8f, 0.5f, 1050, 0.2f).Ring(0.03f, 0.8f, 0.3f, 1580, 0.25f)
                .Clip("home run", 0.9f);
            ChargeDing = new Synth(0.40f).Ring(0, 0.40f, 1f, 2100f, 0.09f)
                .Clip("charge ding", 0.5f);
            HarpoonFire = new Synth(0.35f).Thump(0, 1f, 140, 55, 0.05f).Noise(0, 0.25f, 0.6f, 0.01f, 0.08f, 3000, 900, 300)
                .Clip("harpoon fire");
            HarpoonHit = new Synth(0.25f).Noise(0, 0.06f, 1f, 0.001f, 0.02f, 4500, 1500, 600).Ring(0, 0.2f, 0.4f, 520, 0.05f).Thump(0, 0.7f, 120, 60, 0.04f)
                .Clip("harpoon hit");
            Reel = new Synth(0.45f).Tone(0, 0.45f, 0.5f, 260, 820, 0.02f, 0.3f, 2).Noise(0, 0.45f, 0.3f, 0.02f, 0.3f, 2500, 4000, 1500)
                .Clip("reel", 0.55f, false);
            StickyFire = new Synth(0.25f).Thump(0, 1f, 320, 110, 0.035f).Noise(0, 0.1f, 0.5f, 0.001f, 0.03f, 2500, 800)
                .Clip("sticky fire");
            Squelch = new Synth(0.20f).Noise(0, 0.12f, 1f, 0.005f, 0.04f, 900, 400).Tone(0, 0.12f, 0.6f, 240, 110, 0.005f, 0.05f)
                .Clip("squelch", 0.7f);
            Beep = new Synth(0.08f).Tone(0, 0.07f, 1f, 1900, 1900, 0.002f, 0.05f, 1)
                .Clip("beep", 0.35f);
            Click = new Synth(0.06f).Noise(0, 0.02f, 1f, 0.0005f, 0.006f, 8000, 6000, 3000).Tone(0, 0.03f, 0.6f, 3200, 2600, 0.0005f, 0.01f)
                .Clip("click", 0.6f);
            RailCharge = new Synth(1f).Tone(0, 1f, 0.6f, 180, 1500, 0.05f, 2f, 2).Tone(0, 1f, 0.4f, 360, 3000, 0.05f, 2f).Noise(0, 1f, 0.15f, 0.2f, 2f, 3000, 7000, 2000)
                .Clip("rail charge", 0.45f, false);
            RailFire = new Synth(0.9f).Noise(0, 0.5f, 1f, 0.001f, 0.09f, 9000, 1200, 250).Thump(0, 1f, 95, 38, 0.09f).Tone(0, 0.35f, 0.6f, 2600, 240, 0.001f, 0.08f, 2).Ring(0, 0.6f, 0.35f, 1250, 0.12f)
                .Clip("rail fire");
            // Zap is held in a variable rather than built in one chain, because a loop adds its
            // noise bursts.
            var zap = new Synth(0.32f).Tone(0, 0.30f, 0.6f, 95, 80, 0.002f, 0.12f, 1);
            // The nine bursts start at 0, 0.032 and so on up to 8 × 0.032 = 0.256. Each has a
            // random level from UnityEngine.Random, so every run of Make gives a slightly
            // different zap. The loop relies on Noise changing zap itself, since its return value
            // is dropped.
            for (int i = 0; i < 9; i++) zap.Noise(i * 0.032f, 0.03f, Random.Range(0.6f, 1f), 0.001f, 0.01f, 9000, 7000, 2500);
            Zap = zap.Clip("zap");
            Toss = new Synth(0.2f).Noise(0, 0.15f, 0.7f, 0.02f, 0.05f, 2200, 800, 300)
                .Clip("toss", 0.5f);
            MineArm = new Synth(0.25f).Tone(0, 0.06f, 1f, 1500, 1500, 0.002f, 0.04f, 1).Tone(0.11f, 0.08f, 1f, 2100, 2100, 0.002f, 0.05f, 1)
                .Clip("mine arm", 0.35f);
            Swap = new Synth(0.4f).Tone(0, 0.18f, 0.8f, 240, 900, 0.01f, 0.2f, 0, 0.04f).Tone(0.17f, 0.2f, 0.8f, 900, 240, 0.005f, 0.12f, 0, 0.04f).Noise(0, 0.4f, 0.2f, 0.05f, 0.15f, 6000, 2000, 1500)
                .Clip("swap", 0.9f);
            Fizzle = new Synth(0.25f).Noise(0, 0.22f, 0.8f, 0.005f, 0.07f, 5000, 1500, 1200)
                .Clip("fizzle", 0.4f);
            GrappleFire = new Synth(0.25f).Noise(0, 0.18f, 1f, 0.002f, 0.05f, 5000, 1500, 500).Thump(0, 0.7f, 200, 90, 0.03f)
                .Clip("grapple fire");
            Clank = new Synth(0.30f).Ring(0, 0.3f, 1f, 760, 0.06f).Noise(0, 0.02f, 0.7f, 0.0005f, 0.006f, 7000, 4000, 2000)
                .Clip("clank", 0.7f);
            Spin = new Synth(0.16f).Noise(0, 0.15f, 1f, 0.03f, 0.04f, 2400, 1200, 500)
                .Clip("spin", 0.4f);
            Catch = new Synth(0.2f).Thump(0, 1f, 220, 120, 0.03f).Noise(0, 0.05f, 0.7f, 0.001f, 0.015f, 4000, 1500, 400)
                .Clip("catch", 0.7f);
            Grab = new Synth(0.18f).Thump(0, 0.7f, 120, 80, 0.03f).Noise(0, 0.06f, 0.4f, 0.002f, 0.02f, 2500, 800, 200)
                .Clip("grab", 0.6f);
            PanGrab = new Synth(0.4f).Ring(0.01f, 0.4f, 0.45f, 520, 0.08f).Thump(0, 0.6f, 150, 90, 0.03f).Noise(0, 0.04f, 0.4f, 0.001f, 0.01f, 4000, 1500, 500)
                .Clip("pangrab", 0.6f);
            Bonk = new Synth(0.9f).Ring(0, 0.9f, 1f, 470, 0.22f).Thump(0, 0.8f, 180, 90, 0.04f).Noise(0, 0.03f, 0.6f, 0.0005f, 0.01f, 6000, 3000, 1000)
                .Clip("bonk", 0.9f);
            Cannon = new Synth(1f).Thump(0, 1f, 75, 32, 0.12f).Noise(0, 0.6f, 1f, 0.001f, 0.12f, 7000, 600, 120).Noise(0.02f, 0.9f, 0.4f, 0.05f, 0.3f, 900, 300, 0)
                .Clip("cannon", 0.9f);
            Twang = new Synth(0.45f).Tone(0, 0.4f, 0.7f, 190, 170, 0.001f, 0.09f, 2).Tone(0, 0.3f, 0.4f, 380, 340, 0.001f, 0.06f).Noise(0, 0.1f, 0.5f, 0.001f, 0.03f, 4000, 1500, 800)
                .Clip("twang", 0.9f);
            Thunk = new Synth(0.25f).Thump(0, 1f, 160, 70, 0.035f).Noise(0, 0.05f, 0.7f, 0.001f, 0.015f, 3500, 1200, 300)
                .Clip("thunk", 0.9f);
            AirBlast = new Synth(0.7f).Noise(0, 0.6f, 1f, 0.004f, 0.16f, 2500, 300, 60).Thump(0, 0.9f, 90, 45, 0.07f)
                .Clip("air blast", 0.9f);
            SawLoop = new Synth(0.5f).Tone(0, 0.5f, 0.6f, 62, 62, 0, 0, 2).Tone(0, 0.5f, 0.3f, 124, 124, 0, 0, 1)
                .Noise(0, 0.5f, 0.35f, 0, 0, 3000, 3000, 800)
                .Clip("saw loop", 0.7f, true);
            SawRev = new Synth(0.5f).Tone(0, 0.5f, 0.7f, 90, 150, 0.02f, 2f, 2).Noise(0, 0.5f, 0.5f, 0.02f, 2f, 5000, 6000, 1500)
                .Clip("saw rev", 0.8f);
            Slam = new Synth(1f).Thump(0, 1f, 60, 28, 0.14f).Noise(0, 0.5f, 0.8f, 0.002f, 0.15f, 1500, 200, 40).Ring(0, 0.6f, 0.25f, 300, 0.10f)
                .Clip("slam", 0.9f);
            Boing = new Synth(0.5f).Tone(0, 0.45f, 0.8f, 220, 520, 0.002f, 0.18f, 0, 0.08f)
                .Clip("boing", 0.7f);
            Punch = new Synth(0.25f).Thump(0, 1f, 140, 60, 0.04f).Noise(0, 0.06f, 0.8f, 0.001f, 0.02f, 3000, 900, 200)
                .Clip("punch", 0.9f);
            // Crackle is assembled the same way as zap, from many short random bursts.
            var crackle = new Synth(0.5f);
            for (int i = 0; i < 16; i++)
                crackle.Noise(i * 0.03f + Random.Range(0f, 0.010f), 0.015f, Random.Range(0.4f, 1f), 0.0005f, 0.005f, 9000, 8000, 3000);
            Crackle = crackle.Clip("crackle", 0.5f);
            Blow = new Synth(0.30f).Noise(0, 0.25f, 0.6f, 0.04f, 0.08f, 1500, 2500, 400).Tone(0f, 0.20f, 0.25f, 600, 900, 0.02f, 0.08f)
                .Clip("blow", 0.5f);
            Pop = new Synth(0.15f).Noise(0, 0.03f, 1f, 0.0005f, 0.008f, 7000, 3000, 1500).Tone(0, 0.08f, 0.6f, 900, 300, 0.001f, 0.02f)
                .Clip("pop", 0.8f);
            Deploy = new Synth(0.45f).Thump(0, 0.8f, 180, 90, 0.04f).Ring(0.05f, 0.4f, 0.5f, 640, 0.08f).Tone(0.15f, 0.25f, 0.4f, 300, 900, 0.02f, 0.1f, 1)
                .Clip("deploy", 0.7f);
            Lever = new Synth(0.32f).Noise(0, 0.02f, 1f, 0.0005f, 0.006f, 6000, 3000, 1500).Ring(0, 0.12f, 0.5f, 1300, 0.03f)
                .Noise(0.14f, 0.02f, 1f, 0.0005f, 0.006f, 5000, 2500, 1200).Ring(0.14f, 0.15f, 0.6f, 980, 0.04f)
                .Clip("lever", 0.6f);
            var rattle = new Synth(0.30f);
            // There are six Ring layers at i × 0.045 plus jitter, each with a random level and a
            // pitch picked between 1700 and 2600. Rattles from separate Make calls therefore
            // differ.
            for (int i = 0; i < 6; i++)
                rattle.Ring(i * 0.045f + Random.Range(0f, 0.010f), 0.08f,
                    Random.Range(0.4f, 0.8f), Random.Range(1700f, 2600f), 0.02f);
            Rattle = rattle.Clip("rattle", 0.4f);
            WaterLoop = new Synth(0.6f).Noise(0f, 0.6f, 1f, 0f, 0f, 3500, 3500, 500).Noise(0, 0.6f, 0.4f, 0, 0, 900, 900, 120)
                .Clip("water loop", 0.5f, true);
            Splash = new Synth(0.35f).Noise(0, 0.3f, 1f, 0.005f, 0.08f, 4000, 1200, 300)
                .Clip("splash", 0.5f);
            Whine = new Synth(0.6f).Tone(0, 0.6f, 0.6f, 200, 1400, 0.02f, 2f, 2).Tone(0, 0.6f, 0.3f, 400, 2800, 0.02f, 2f)
                .Clip("whine", 0.45f);
            LaserZap = new Synth(0.15f).Tone(0, 0.12f, 0.8f, 2400, 700, 0.001f, 0.04f, 1).Noise(0, 0.05f, 0.3f, 0.001f, 0.015f, 9000, 6000, 3000)
                .Clip("laser zap", 0.5f);
            RocketLoop = new Synth(0.5f).Noise(0, 0.5f, 1f, 0, 0, 1800, 1800, 150).Tone(0, 0.5f, 0.3f, 75, 75, 0, 0, 2)
                .Clip("rocket loop", 0.5f, true);
            JetLoop = new Synth(0.5f).Noise(0, 0.5f, 1f, 0, 0, 2500, 2500, 200).Noise(0, 0.5f, 0.6f, 0, 0, 500, 500, 60)
                .Clip("jet loop", 0.55f, true);
            Snap = new Synth(0.35f).Noise(0, 0.03f, 1f, 0.0005f, 0.008f, 8000, 5000, 2500).Ring(0, 0.3f, 0.8f, 620, 0.07f).Thump(0, 0.6f, 200, 90, 0.03f)
                .Clip("snap", 0.9f);
            WallUp = new Synth(0.5f).Thump(0, 1f, 110, 55, 0.06f).Noise(0, 0.35f, 0.6f, 0.01f, 0.1f, 1200, 400, 80)
                .Clip("wall up", 0.9f);
            Crumble = new Synth(0.5f).Noise(0, 0.45f, 1f, 0.002f, 0.12f, 2500, 600, 150).Thump(0, 0.5f, 90, 45, 0.05f)
                .Clip("crumble", 0.7f);
            FlareShot = new Synth(0.6f).Thump(0, 0.9f, 130, 60, 0.05f).Noise(0, 0.55f, 0.7f, 0.01f, 0.25f, 6000, 3000, 1500)
                .Clip("flare shot", 0.9f);
            Hiss = new Synth(0.8f).Noise(0, 0.8f, 1f, 0.02f, 0.4f, 8000, 5000, 2500)
                .Clip("hiss", 0.4f);
            Pfft = new Synth(0.15f).Noise(0, 0.12f, 1f, 0.002f, 0.03f, 3000, 1200, 600)
                .Clip("pfft", 0.6f);
            FlakShot = new Synth(0.5f).Thump(0, 1f, 110, 45, 0.07f).Noise(0, 0.3f, 0.8f, 0.001f, 0.07f, 5000, 900, 200)
                .Clip("flak shot", 0.9f);
            FlakBurst = new Synth(0.4f).Noise(0, 0.3f, 1f, 0.0005f, 0.05f, 9000, 2000, 600).Thump(0, 0.6f, 180, 80, 0.03f)
                .Clip("flak burst", 0.9f);
            NailShot = new Synth(0.1f).Noise(0, 0.05f, 1f, 0.0005f, 0.012f, 7000, 3500, 1500).Thump(0, 0.5f, 400, 200, 0.01f)
                .Clip("nail shot", 0.6f);
            Clink = new Synth(0.2f).Ring(0, 0.2f, 1f, 1650, 0.035f)
                .Clip("clink", 0.5f);
            Whistle = new Synth(1.2f).Tone(0, 1.2f, 0.7f, 1900, 700, 0.1f, 2f, 0, 0.01f)
                .Clip("whistle", 0.4f);
            Hum = new Synth(0.6f).Tone(0, 0.6f, 0.6f, 110, 220, 0.05f, 2f, 1).Tone(0, 0.6f, 0.3f, 330, 660, 0.05f, 2f)
                .Clip("hum", 0.5f);
            Launch = new Synth(0.5f).Thump(0, 1f, 150, 50, 0.05f).Tone(0, 0.3f, 0.5f, 900, 200, 0.002f, 0.08f, 2).Noise(0, 0.2f, 0.5f, 0.001f, 0.06f, 5000, 1500, 500)
                .Clip("launch", 0.9f);
            MagnetLoop = new Synth(0.5f).Tone(0, 0.5f, 0.5f, 60, 60, 0.0f, 0f, 1).Tone(0, 0.5f, 0.3f, 240, 240, 0.0f, 0f)
                .Clip("magnet loop", 0.5f, true);
            Ricochet = new Synth(0.35f).Tone(0, 0.30f, 0.7f, 3800, 1600, 0.001f, 0.08f)
                .Noise(0, 0.03f, 0.6f, 0.0005f, 0.01f, 8000, 5000, 3000)
                .Clip("ricochet", 0.6f);
            // From here on, a recording replaces the clip whenever Recorded.Load returns one; a
            // null result keeps the current value through ??. Recording names do not always follow
            // the field name: Twang is looked up as crossbow_shoot, PanGrab as pan_pickup and Bonk
            // as pan_hit.
            Twang    = Recorded.Load("crossbow_shoot") ?? Twang;
            // Thunk's own recording is read further down, so BoltHit falls back to the synthesized
            // Thunk even when a thunk recording exists.
            BoltHit  = Recorded.Load("crossbow_hit")   ?? Thunk;
            PanGrab  = Recorded.Load("pan_pickup")     ?? PanGrab;
            Ricochet = Recorded.Load("pan_deflect")    ?? Ricochet;
            Slam     = Recorded.Load("hammer_slam")    ?? Slam;
            Grab     = Recorded.Load("grab")           ?? Grab;
            // Whoosh's recording is read later, so HeavyWhoosh falls back to the synthesized
            // Whoosh here.
            HeavyWhoosh = Recorded.Load("heavy_whoosh") ?? Whoosh;
            Bonk     = Recorded.Load("pan_hit")        ?? Bonk;
            Cannon   = Recorded.Load("cannon")         ?? Cannon;
            AirBlast = Recorded.Load("air_blast")      ?? AirBlast;
            FlakShot = Recorded.Load("flak_shot")      ?? FlakShot;
            FlakBurst = Recorded.Load("flak_burst")    ?? FlakBurst;
            FlareShot = Recorded.Load("flare_shot")    ?? FlareShot;
            HarpoonFire = Recorded.Load("harpoon_fire") ?? HarpoonFire;
            GrappleFire = Recorded.Load("grapple_fire") ?? GrappleFire;
            StickyFire = Recorded.Load("sticky_fire")  ?? StickyFire;
            RailFire = Recorded.Load("rail_fire")      ?? RailFire;
            RailCharge = Recorded.Load("rail_charge")  ?? RailCharge;
            Zap      = Recorded.Load("zap")            ?? Zap;
            LaserZap = Recorded.Load("laser_zap")      ?? LaserZap;
            NailShot = Recorded.Load("nail_shot")      ?? NailShot;
            Pfft     = Recorded.Load("pfft")           ?? Pfft;
            Punch    = Recorded.Load("punch")          ?? Punch;
            // This comes after HeavyWhoosh copied Whoosh but before PortalPass does. Only
            // PortalPass can pick up the recorded whoosh.
            Whoosh   = Recorded.Load("whoosh")         ?? Whoosh;
            BatHit   = Recorded.Load("bat_hit")        ?? BatHit;
            HomeRun  = Recorded.Load("home_run")       ?? HomeRun;
            Boing    = Recorded.Load("boing")          ?? Boing;
            Pop      = Recorded.Load("pop")            ?? Pop;
            Blow     = Recorded.Load("blow")           ?? Blow;
            Swap     = Recorded.Load("swap")           ?? Swap;
            Launch   = Recorded.Load("launch")         ?? Launch;
            WallUp   = Recorded.Load("wall_up")        ?? WallUp;
            Crumble  = Recorded.Load("crumble")        ?? Crumble;
            Snap     = Recorded.Load("snap")           ?? Snap;
            Splash   = Recorded.Load("splash")         ?? Splash;
            Lever    = Recorded.Load("lever")          ?? Lever;
            Clank    = Recorded.Load("clank")          ?? Clank;
            // BoltHit has already taken the synthesized Thunk, so this recording does not reach
            // it.
            Thunk    = Recorded.Load("thunk")          ?? Thunk;
            Catch    = Recorded.Load("catch")          ?? Catch;
            Reel     = Recorded.Load("reel")           ?? Reel;
            Rattle   = Recorded.Load("rattle")         ?? Rattle;
            Fizzle   = Recorded.Load("fizzle")         ?? Fizzle;
            Hiss     = Recorded.Load("hiss")           ?? Hiss;
            Crackle  = Recorded.Load("crackle")        ?? Crackle;
            Whistle  = Recorded.Load("whistle")        ?? Whistle;
            Clink    = Recorded.Load("clink")          ?? Clink;
            Toss     = Recorded.Load("toss")           ?? Toss;
            Spin     = Recorded.Load("spin")           ?? Spin;
            Squelch  = Recorded.Load("squelch")        ?? Squelch;
            Deploy   = Recorded.Load("deploy")         ?? Deploy;
            // Pop was possibly replaced above, so Eat falls back to the recorded pop when there is
            // one, and otherwise to the synthesized one.
            Eat      = Recorded.Load("eat")            ?? Pop;
            // ChargeDing is never given a recording here, so Heal's fallback is always the
            // synthesized ding. The same holds for Beep, Click and MineArm, which also have no
            // recording lookup.
            Heal     = Recorded.Load("heal")           ?? ChargeDing;
            // Warp falls back to Swap after Swap's own recording has been tried.
            Warp     = Recorded.Load("warp")           ?? Swap;
            // LaserZap's recording was tried above, so PortalShot can inherit it.
            PortalShot = Recorded.Load("portal_shot")  ?? LaserZap;
            // Hum's recording is only read below, so PortalOpen falls back to the synthesized hum.
            PortalOpen = Recorded.Load("portal_open")  ?? Hum;
            PortalPass = Recorded.Load("portal_pass")  ?? Whoosh;
            SawRev   = Recorded.Load("saw_rev")        ?? SawRev;
            Whine    = Recorded.Load("whine")          ?? Whine;
            SawLoop  = Recorded.Load("saw_loop")       ?? SawLoop;
            WaterLoop = Recorded.Load("water_loop")    ?? WaterLoop;
            JetLoop  = Recorded.Load("jet_loop")       ?? JetLoop;
            MagnetLoop = Recorded.Load("magnet_loop")  ?? MagnetLoop;
            RocketLoop = Recorded.Load("rocket_loop")  ?? RocketLoop;
            // Reading Hum last means its recording reaches Hum alone and not PortalOpen.
            Hum      = Recorded.Load("hum")            ?? Hum;
            // The personal pass visits every public static field through reflection, so each field
            // takes part without being listed by hand. The order GetFields returns does not
            // matter, because each field is handled on its own.
            foreach (FieldInfo f in typeof(Snd).GetFields(BindingFlags.Public | BindingFlags.Static)) {
                // Every public static field declared here is an AudioClip; this check only skips
                // fields of any other type.
                if (f.FieldType != typeof(AudioClip)) continue;
                // The personal sound is looked up by the field name in snake case. PanGrab becomes
                // pan_grab and Twang becomes twang, which differ from the recording names
                // pan_pickup and crossbow_shoot.
                AudioClip alt = Private.Sound(Snake(f.Name), null);
                // A null result means no personal sound exists, and the clip from the earlier
                // passes stays.
                if (alt == null) continue;
                // The target is null because the field is static. Fields that shared one clip,
                // such as ChargeDing and Heal, are replaced independently, so a personal
                // ChargeDing leaves Heal on the synthesized ding.
                f.SetValue(null, alt);
                // One log line is written for each field that was replaced.
                Plugin.Log.LogInfo("Personal sound for " + f.Name + ".");
            }
        }
        // What a sound's name looks like as a file: BatHit -> "bat_hit", RailFire -> "rail_fire".
        private static string Snake(string name) {
            // The builder collects the result one character at a time.
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++) {
                // The i > 0 check stops a leading capital from producing a leading underscore.
                // Every later capital gets its own underscore, so consecutive capitals such as
                // "AB" would become "a_b".
                if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
                // ToLowerInvariant lowers the same way under any culture, so for example "I"
                // always gives "i".
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }
    }
}
