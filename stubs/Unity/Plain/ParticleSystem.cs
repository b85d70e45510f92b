// Stand-in for the Unity engine: particle systems hold their module settings (module structs write through to their system) and emit nothing.
namespace UnityEngine
{
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    public enum ParticleSystemShapeType { Cone = 4, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        /// <summary>
        /// Renderer.bounds therefore always gives a zero-size box at the transform position, since
        /// nothing is emitted here. In Unity, a particle renderer's bounds enclose the live
        /// particles.
        /// </summary>
        internal override Mesh BoundsMesh => null;
    }

    // Adding a ParticleSystem brings its renderer, as in Unity.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Main module values.
        internal bool _loop = true, _playOnAwake = true;
        internal int _maxParticles = 1000;
        internal ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve _gravityModifier = 0f, _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startRotation = 0f;
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        // Other modules.
        internal MinMaxCurve _rateOverTime = 10f;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal float _shapeRadius = 1f;
        internal bool _noiseEnabled, _noiseDamping = true;
        internal ParticleSystemNoiseQuality _noiseQuality = ParticleSystemNoiseQuality.High;
        internal MinMaxCurve _noiseStrength = 1f, _noiseScrollSpeed = 0f;
        internal float _noiseFrequency = 0.5f;
        internal bool _sizeEnabled, _colorEnabled;
        internal MinMaxCurve _size = 1f;
        internal MinMaxGradient _color = new MinMaxGradient(Color.white);

        internal bool isPlaying;
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play(bool withChildren = true)
        {
            // This only sets flags: on this system and, when withChildren is true, on every
            // ParticleSystem below it, inactive ones included. Unity also starts emitting and
            // simulating particles.
            isPlaying = true;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored here, and only the playing flags are cleared. In Unity,
            // StopEmittingAndClear also removes the particles already alive, while StopEmitting
            // lets them run out their lifetime.
            isPlaying = false;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.isPlaying = false;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._simulationSpace; set => _s._simulationSpace = value; }
            public MinMaxCurve gravityModifier { get => _s._gravityModifier; set => _s._gravityModifier = value; }
            public MinMaxCurve startLifetime { get => _s._startLifetime; set => _s._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._startSpeed; set => _s._startSpeed = value; }
            public MinMaxCurve startSize { get => _s._startSize; set => _s._startSize = value; }
            public MinMaxCurve startRotation { get => _s._startRotation; set => _s._startRotation = value; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float radius { get => _s._shapeRadius; set => _s._shapeRadius = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem _s;
            internal NoiseModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._noiseEnabled; set => _s._noiseEnabled = value; }
            public ParticleSystemNoiseQuality quality { get => _s._noiseQuality; set => _s._noiseQuality = value; }
            public MinMaxCurve strength { get => _s._noiseStrength; set => _s._noiseStrength = value; }
            public float frequency { get => _s._noiseFrequency; set => _s._noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => _s._noiseScrollSpeed; set => _s._noiseScrollSpeed = value; }
            public bool damping { get => _s._noiseDamping; set => _s._noiseDamping = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._sizeEnabled; set => _s._sizeEnabled = value; }
            public MinMaxCurve size { get => _s._size; set => _s._size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colorEnabled; set => _s._colorEnabled = value; }
            public MinMaxGradient color { get => _s._color; set => _s._color = value; }
        }
    }
}
