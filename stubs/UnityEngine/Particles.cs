// Stand-in for the Unity engine (UnityEngine.dll): particle systems; plain, stores settings and emitted particles, draws nothing.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;

        public override Bounds bounds
        {
            get
            {
                var ps = GetComponent<ParticleSystem>();
                return ps != null ? ps.LiveBounds() : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            // A value for one particle: the constant, or a random pick between the two constants.
            public float Evaluate(float time, float lerpFactor)
                => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.LerpUnclamped(constantMin, constantMax, lerpFactor) : constantMax;
            public float Evaluate(float time) => constantMax;
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = color; colorMax = color; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = Color.white; colorMax = Color.white; gradientMin = gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = null; gradientMax = null; }
            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.TwoColors: return Color.LerpUnclamped(colorMin, colorMax, lerpFactor);
                    default: return colorMax;
                }
            }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasColor, hasSize, hasLifetime;
            Vector3 m_Position, m_Velocity; Color32 m_Color; float m_Size, m_Lifetime;
            public Vector3 position { get => m_Position; set { m_Position = value; hasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; hasVelocity = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; hasColor = true; } }
            public float startSize { get => m_Size; set { m_Size = value; hasSize = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; hasLifetime = true; } }
            /// <summary>
            /// This value is stored but never read. Particles here draw their random values from
            /// the system's own generator, whereas Unity seeds a particle from this value when it
            /// is set.
            /// </summary>
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        // One emitted particle (world or local space per the system's simulation space at emission).
        internal struct Particle
        {
            public Vector3 position, velocity;
            public Color color;
            public float size, lifetime, born;
        }

        // Module settings are value fields of the system, so Instantiate copies them.
        internal struct MainState
        {
            public bool loop, playOnAwake;
            public float duration;
            public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
            public MinMaxGradient startColor;
            public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        internal struct EmissionState { public bool enabled; public MinMaxCurve rateOverTime; }
        internal struct ShapeState { public bool enabled; public ParticleSystemShapeType shapeType; public Vector3 box; public float radius; }
        internal struct VelocityState { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        internal struct LimitState { public bool enabled; public MinMaxCurve limit; public float dampen; }
        internal struct ColorState { public bool enabled; public MinMaxGradient color; }
        internal struct SheetState
        {
            public bool enabled; public int numTilesX, numTilesY; public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime, startFrame;
        }

        internal MainState mainState = new MainState
        {
            loop = true, playOnAwake = true, duration = 5f,
            startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f,
            startColor = Color.white, maxParticles = 1000, simulationSpace = ParticleSystemSimulationSpace.Local,
        };
        internal EmissionState emissionState = new EmissionState { enabled = true, rateOverTime = 10f };
        internal ShapeState shapeState = new ShapeState { enabled = true, shapeType = ParticleSystemShapeType.Cone, box = Vector3.one, radius = 1f };
        /// <summary>
        /// The velocity, limit, colour and texture-sheet settings are only stored. Nothing in this
        /// class reads them, so unlike in Unity they have no effect on emitted particles.
        /// </summary>
        internal VelocityState velocityState = new VelocityState { x = 0f, y = 0f, z = 0f };
        internal LimitState limitState = new LimitState { limit = 1f, dampen = 0f };
        internal ColorState colorState = new ColorState { color = Color.white };
        internal SheetState sheetState = new SheetState { numTilesX = 1, numTilesY = 1, frameOverTime = 0f, startFrame = 0f };

        // Never written in place, so a copy made by Instantiate that shares it is left untouched.
        Particle[] m_Particles = new Particle[0];
        bool m_Playing, m_Emitting;
        float m_PlayStart;
        System.Random m_Rng = new System.Random();

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.mainState.loop; set => s.mainState.loop = value; }
            public float duration { get => s.mainState.duration; set => s.mainState.duration = value; }
            public bool playOnAwake { get => s.mainState.playOnAwake; set => s.mainState.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.mainState.startLifetime; set => s.mainState.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.mainState.startSpeed; set => s.mainState.startSpeed = value; }
            public MinMaxCurve startSize { get => s.mainState.startSize; set => s.mainState.startSize = value; }
            public MinMaxGradient startColor { get => s.mainState.startColor; set => s.mainState.startColor = value; }
            public int maxParticles { get => s.mainState.maxParticles; set => s.mainState.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainState.simulationSpace; set => s.mainState.simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => s.mainState.gravityModifier; set => s.mainState.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionState.enabled; set => s.emissionState.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.emissionState.rateOverTime; set => s.emissionState.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeState.enabled; set => s.shapeState.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeState.shapeType; set => s.shapeState.shapeType = value; }
            public Vector3 box { get => s.shapeState.box; set => s.shapeState.box = value; }
            public float radius { get => s.shapeState.radius; set => s.shapeState.radius = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityState.enabled; set => s.velocityState.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocityState.space; set => s.velocityState.space = value; }
            public MinMaxCurve x { get => s.velocityState.x; set => s.velocityState.x = value; }
            public MinMaxCurve y { get => s.velocityState.y; set => s.velocityState.y = value; }
            public MinMaxCurve z { get => s.velocityState.z; set => s.velocityState.z = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitState.enabled; set => s.limitState.enabled = value; }
            public MinMaxCurve limit { get => s.limitState.limit; set => s.limitState.limit = value; }
            public float dampen { get => s.limitState.dampen; set => s.limitState.dampen = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorState.enabled; set => s.colorState.enabled = value; }
            public MinMaxGradient color { get => s.colorState.color; set => s.colorState.color = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sheetState.enabled; set => s.sheetState.enabled = value; }
            public int numTilesX { get => s.sheetState.numTilesX; set => s.sheetState.numTilesX = Math.Max(1, value); }
            public int numTilesY { get => s.sheetState.numTilesY; set => s.sheetState.numTilesY = Math.Max(1, value); }
            public ParticleSystemAnimationType animation { get => s.sheetState.animation; set => s.sheetState.animation = value; }
            public MinMaxCurve frameOverTime { get => s.sheetState.frameOverTime; set => s.sheetState.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.sheetState.startFrame; set => s.sheetState.startFrame = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        float Now => Time.time;

        // Playing: emitting (until the duration ends, unless looping) or still holding live particles.
        public bool isPlaying
        {
            get
            {
                if (!m_Playing) return false;
                if (isEmitting) return true;
                if (particleCount > 0) return true;
                m_Playing = false;
                return false;
            }
        }
        public bool isEmitting => m_Playing && m_Emitting && (mainState.loop || Now - m_PlayStart < mainState.duration);

        // Live particles: those emitted with Emit plus the ones the emission rate has made since Play.
        public int particleCount
        {
            get
            {
                Prune();
                int n = m_Particles.Length + RateParticles();
                return Math.Min(n, mainState.maxParticles);
            }
        }

        int RateParticles()
        {
            if (!m_Playing || !m_Emitting || !emissionState.enabled) return 0;
            // Rate-made particles exist only as a count: rateOverTime.constantMax times the part
            // of the elapsed time that still falls within one lifetime. For example, a rate of 10
            // and a lifetime of 5 after 7 s of looping play gives from 2, to 7, so 50 particles. A
            // two-constant rate or lifetime uses its maximum, and Unity's bursts do not exist
            // here.
            float rate = emissionState.rateOverTime.constantMax;
            if (rate <= 0f) return 0;
            float life = Math.Max(mainState.startLifetime.constantMax, 0f);
            float elapsed = Now - m_PlayStart;
            float from = Math.Max(0f, elapsed - life), to = elapsed;
            if (!mainState.loop) to = Math.Min(to, mainState.duration);
            return to > from ? (int)((to - from) * rate) : 0;
        }

        void Prune()
        {
            float now = Now;
            int alive = 0;
            foreach (var p in m_Particles) if (now - p.born < p.lifetime) alive++;
            if (alive == m_Particles.Length) return;
            var a = new Particle[alive];
            int k = 0;
            foreach (var p in m_Particles) if (now - p.born < p.lifetime) a[k++] = p;
            m_Particles = a;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (!m_Playing || !m_Emitting) { m_PlayStart = Now; }
            m_Playing = true; m_Emitting = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Particles = new Particle[0];
                m_Playing = false;
            }
            else if (m_Playing && m_Emitting)
            {
                // The rate-made particles still alive become ordinary ones that age out.
                int n = RateParticles();
                m_Emitting = false;
                if (n > 0) AddParticles(n, default(EmitParams), false);
            }
            m_Emitting = false;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }

        public void Clear(bool withChildren)
        {
            m_Particles = new Particle[0];
            if (m_Playing && m_Emitting) m_PlayStart = Now;
            if (withChildren) foreach (var c in Children()) c.Clear(false);
        }

        public void Emit(EmitParams emitParams, int count) => AddParticles(count, emitParams, false);

        void AddParticles(int count, EmitParams ep, bool useShape)
        {
            if (count <= 0) return;
            Prune();
            int room = mainState.maxParticles - m_Particles.Length - RateParticles();
            count = Math.Min(count, Math.Max(0, room));
            if (count <= 0) return;
            bool world = mainState.simulationSpace == ParticleSystemSimulationSpace.World;
            var a = new Particle[m_Particles.Length + count];
            Array.Copy(m_Particles, a, m_Particles.Length);
            float now = Now;
            for (int i = 0; i < count; i++)
            {
                float r = (float)m_Rng.NextDouble();
                // When Emit sets no position and applyShapeToPosition is off, the particle starts
                // at the system's origin. Unity would take that start point from the shape module.
                Vector3 local = useShape || ep.applyShapeToPosition ? ShapePoint() : Vector3.zero;
                Vector3 pos = ep.hasPosition ? ep.position + (ep.applyShapeToPosition ? local : Vector3.zero) : local;
                if (world && !ep.hasPosition) pos = transform.TransformPoint(pos);
                // The default velocity always points along the unrotated forward axis. In Unity it
                // follows the shape's emission direction.
                Vector3 vel = ep.hasVelocity ? ep.velocity : Vector3.forward * mainState.startSpeed.Evaluate(0f, r);
                a[m_Particles.Length + i] = new Particle
                {
                    position = pos,
                    velocity = vel,
                    color = ep.hasColor ? (Color)ep.startColor : mainState.startColor.Evaluate(0f, r),
                    size = ep.hasSize ? ep.startSize : mainState.startSize.Evaluate(0f, r),
                    lifetime = ep.hasLifetime ? ep.startLifetime : mainState.startLifetime.Evaluate(0f, r),
                    born = now,
                };
            }
            m_Particles = a;
            if (!m_Playing) { m_Playing = true; m_Emitting = false; }
        }

        Vector3 ShapePoint()
        {
            if (!shapeState.enabled) return Vector3.zero;
            switch (shapeState.shapeType)
            {
                case ParticleSystemShapeType.Box:
                    Vector3 b = shapeState.box;
                    return new Vector3(((float)m_Rng.NextDouble() - 0.5f) * b.x, ((float)m_Rng.NextDouble() - 0.5f) * b.y, ((float)m_Rng.NextDouble() - 0.5f) * b.z);
                // Every shape other than Box, Cone included, picks a point inside a sphere of the
                // shape radius. Unity does this only for Sphere.
                default:
                    return Random.insideUnitSphere * shapeState.radius;
            }
        }

        // Box around live emitted particles at their current (ballistic) positions, in world space.
        internal Bounds LiveBounds()
        {
            Prune();
            var b = new Bounds(transform.position, Vector3.zero);
            bool world = mainState.simulationSpace == ParticleSystemSimulationSpace.World;
            float g = mainState.gravityModifier.constantMax;
            // Only particles stored by Emit or by Stop are counted, so a playing system's
            // rate-made particles add nothing to the renderer's bounds. Gravity appears only here,
            // because stored positions are never advanced.
            foreach (var p in m_Particles)
            {
                float age = Now - p.born;
                Vector3 pos = p.position + p.velocity * age + Physics.gravity * (0.5f * g * age * age);
                b.Encapsulate(world ? pos : transform.TransformPoint(pos));
            }
            return b;
        }

        System.Collections.Generic.IEnumerable<ParticleSystem> Children()
        {
            foreach (var c in GetComponentsInChildren<ParticleSystem>(true))
                if (c != this) yield return c;
        }
    }
}
