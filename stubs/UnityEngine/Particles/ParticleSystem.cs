// Stand-in for Unity's ParticleSystem: module values kept (modules are views onto the system, as in Unity), play state and a particle count; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Box = 5,
        Circle = 10,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    /// <summary>
    /// Adding a ParticleSystem also adds its ParticleSystemRenderer, as in Unity. Emit adds to
    /// particleCount (capped at main.maxParticles); Clear and StopEmittingAndClear empty it. Particles
    /// never age here, so the count only falls by clearing.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private MainState _main = new MainState();
        private EmissionState _emission = new EmissionState();
        private ShapeState _shape = new ShapeState();
        private NoiseState _noise = new NoiseState();
        private RotationOverLifetimeState _rotationOverLifetime = new RotationOverLifetimeState();
        private VelocityOverLifetimeState _velocityOverLifetime = new VelocityOverLifetimeState();
        private ColorOverLifetimeState _colorOverLifetime = new ColorOverLifetimeState();

        private bool _playing;
        private bool _emitting;
        private bool _paused;
        private int _particleCount;

        public MainModule main => new MainModule(_main);
        public EmissionModule emission => new EmissionModule(_emission);
        public ShapeModule shape => new ShapeModule(_shape);
        public NoiseModule noise => new NoiseModule(_noise);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(_rotationOverLifetime);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_velocityOverLifetime);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_colorOverLifetime);

        public bool isPlaying => _playing;
        public bool isEmitting => _emitting;
        public bool isPaused => _paused;
        public bool isStopped => !_playing && !_paused && _particleCount == 0;
        public int particleCount => _particleCount;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps._playing = true;
                ps._emitting = true;
                ps._paused = false;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps._playing = false;
                ps._emitting = false;
                ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._particleCount = 0;
                }
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps._playing = false;
                ps._emitting = false;
                ps._paused = true;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps._particleCount = 0;
            }
        }

        /// <summary>Nothing is simulated; the system is left paused, as Simulate does in Unity.</summary>
        public void Simulate(float t, bool withChildren, bool restart)
        {
            // The time t is never read, so no time passes and the particle count only changes when
            // restart empties it, whereas Unity advances the simulation by t seconds.
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                if (restart)
                {
                    ps._particleCount = 0;
                }

                ps._playing = false;
                ps._emitting = false;
                ps._paused = true;
            }
        }

        public void Emit(int count)
        {
            AddParticles(count);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            // The emitParams argument is ignored, so this adds particles exactly as Emit(count)
            // does, whereas Unity applies its overrides to each emitted particle.
            AddParticles(count);
        }

        private void AddParticles(int count)
        {
            if (count <= 0)
            {
                return;
            }

            int max = Math.Max(0, _main.maxParticles);
            _particleCount = (int)Math.Min((long)max, (long)_particleCount + count);
        }

        private ParticleSystem[] Targets(bool withChildren)
        {
            if (!withChildren)
            {
                return new[] { this };
            }

            return GetComponentsInChildren<ParticleSystem>(true);
        }


        // ---- module state (one per system; the module structs are views onto it; Instantiate copies it) ----

        [Serializable]
        internal sealed class MainState
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal sealed class EmissionState
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
        }

        [Serializable]
        internal sealed class ShapeState
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public Vector3 position = new Vector3(0f, 0f, 0f);
            public Vector3 rotation = new Vector3(0f, 0f, 0f);
            public Vector3 scale = new Vector3(1f, 1f, 1f);
        }

        [Serializable]
        internal sealed class NoiseState
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }

        [Serializable]
        internal sealed class RotationOverLifetimeState
        {
            public bool enabled;
            public MinMaxCurve z = 0f;
        }

        [Serializable]
        internal sealed class VelocityOverLifetimeState
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f;
            public MinMaxCurve y = 0f;
            public MinMaxCurve z = 0f;
            public MinMaxCurve orbitalX = 0f;
            public MinMaxCurve orbitalY = 0f;
            public MinMaxCurve orbitalZ = 0f;
            public MinMaxCurve radial = 0f;
        }

        [Serializable]
        internal sealed class ColorOverLifetimeState
        {
            public bool enabled;
            public MinMaxGradient color = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        }

        // ---- modules ----

        public struct MainModule
        {
            private readonly MainState _s;

            internal MainModule(MainState s)
            {
                _s = s;
            }

            public float duration { get => _s.duration; set => _s.duration = value; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s.startSpeed; set => _s.startSpeed = value; }
            public MinMaxCurve startSize { get => _s.startSize; set => _s.startSize = value; }
            public MinMaxCurve startRotation { get => _s.startRotation; set => _s.startRotation = value; }
            public MinMaxGradient startColor { get => _s.startColor; set => _s.startColor = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public float simulationSpeed { get => _s.simulationSpeed; set => _s.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => _s.scalingMode; set => _s.scalingMode = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionState _s;

            internal EmissionModule(EmissionState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _s.rateOverDistance; set => _s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ShapeState _s;

            internal ShapeModule(ShapeState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float angle { get => _s.angle; set => _s.angle = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float radiusThickness { get => _s.radiusThickness; set => _s.radiusThickness = value; }
            public Vector3 position { get => _s.position; set => _s.position = value; }
            public Vector3 rotation { get => _s.rotation; set => _s.rotation = value; }
            public Vector3 scale { get => _s.scale; set => _s.scale = value; }
        }

        public struct NoiseModule
        {
            private readonly NoiseState _s;

            internal NoiseModule(NoiseState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxCurve strength { get => _s.strength; set => _s.strength = value; }
            public float frequency { get => _s.frequency; set => _s.frequency = value; }
            public ParticleSystemNoiseQuality quality { get => _s.quality; set => _s.quality = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly RotationOverLifetimeState _s;

            internal RotationOverLifetimeModule(RotationOverLifetimeState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxCurve z { get => _s.z; set => _s.z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly VelocityOverLifetimeState _s;

            internal VelocityOverLifetimeModule(VelocityOverLifetimeState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.space; set => _s.space = value; }
            public MinMaxCurve x { get => _s.x; set => _s.x = value; }
            public MinMaxCurve y { get => _s.y; set => _s.y = value; }
            public MinMaxCurve z { get => _s.z; set => _s.z = value; }
            public MinMaxCurve orbitalX { get => _s.orbitalX; set => _s.orbitalX = value; }
            public MinMaxCurve orbitalY { get => _s.orbitalY; set => _s.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => _s.orbitalZ; set => _s.orbitalZ = value; }
            public MinMaxCurve radial { get => _s.radial; set => _s.radial = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ColorOverLifetimeState _s;

            internal ColorOverLifetimeModule(ColorOverLifetimeState s)
            {
                _s = s;
            }

            public bool enabled { get => _s.enabled; set => _s.enabled = value; }
            public MinMaxGradient color { get => _s.color; set => _s.color = value; }
        }

        // ---- values ----

        /// <summary>A constant or a random range between two constants.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>One colour, two colours, one gradient or two gradients, by mode.</summary>
        public struct MinMaxGradient
        {
            private Color _colorMin;
            private Color _colorMax;
            private Gradient _gradientMin;
            private Gradient _gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                _colorMin = color;
                _colorMax = color;
                _gradientMin = null;
                _gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                _colorMin = min;
                _colorMax = max;
                _gradientMin = null;
                _gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                _colorMin = default;
                _colorMax = default;
                _gradientMin = gradient;
                _gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                _colorMin = default;
                _colorMax = default;
                _gradientMin = min;
                _gradientMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }

            /// <summary>The single colour; shares storage with colorMax, as in Unity.</summary>
            public Color color { get => _colorMax; set => _colorMax = value; }
            public Color colorMin { get => _colorMin; set => _colorMin = value; }
            public Color colorMax { get => _colorMax; set => _colorMax = value; }

            /// <summary>The single gradient; shares storage with gradientMax, as in Unity.</summary>
            public Gradient gradient { get => _gradientMax; set => _gradientMax = value; }
            public Gradient gradientMin { get => _gradientMin; set => _gradientMin = value; }
            public Gradient gradientMax { get => _gradientMax; set => _gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>Per-particle overrides for Emit(EmitParams, count). Values are kept, not used.</summary>
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }

            public void ResetPosition()
            {
                // Here the position becomes the origin, whereas Unity's ResetPosition drops the
                // position override so particles take the position the system would give them.
                position = new Vector3(0f, 0f, 0f);
            }
        }
    }

    /// <summary>The drawing half of a particle system: settings kept, nothing drawn.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
