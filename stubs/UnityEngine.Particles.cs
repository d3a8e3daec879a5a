// Stand-in for the Unity engine's particle systems (UnityEngine): a particle system keeps its
// module settings, counts the particles it emits (by hand or at its emission rate while
// playing) until their lifetime ends, and a renderer that keeps what is set. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV, UV2 }

    public sealed class ParticleSystem : Component
    {
        private readonly List<float> _particleEnds = new List<float>();
        private float _emitCarry;
        private bool _playing;

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; private set; } = new TextureSheetAnimationModule();

        public int particleCount => _particleEnds.Count;
        public bool isPlaying => _playing;

        internal override void OnAdded() { _playing = main.playOnAwake; }

        internal override Component CloneComponent()
        {
            ParticleSystem copy = (ParticleSystem)base.CloneComponent();
            copy.main = (MainModule)main.Copy();
            copy.emission = (EmissionModule)emission.Copy();
            copy.shape = (ShapeModule)shape.Copy();
            copy.velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.Copy();
            copy.sizeOverLifetime = (SizeOverLifetimeModule)sizeOverLifetime.Copy();
            copy.colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy();
            copy.rotationOverLifetime = (RotationOverLifetimeModule)rotationOverLifetime.Copy();
            copy.textureSheetAnimation = (TextureSheetAnimationModule)textureSheetAnimation.Copy();
            return copy;
        }

        public void Play() { _playing = true; }

        /// <summary>
        /// withChildren is ignored and only this system stops; Unity also stops child particle
        /// systems when it is true, its default.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                Clear();
            }
        }

        public void Clear() { _particleEnds.Clear(); }

        /// <summary>
        /// Only a lifetime is kept per particle, so position, velocity and size in emitParams are
        /// dropped. With no lifetime given, the average of main.startLifetime is used, where Unity
        /// picks a value per particle between two constants.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.Average);

        private void Add(int count, float lifetime)
        {
            for (int i = 0; i < count && _particleEnds.Count < main.maxParticles; i++)
            {
                _particleEnds.Add(Time.time + lifetime);
            }
        }

        internal void Simulate(float deltaTime)
        {
            _particleEnds.RemoveAll(end => end <= Time.time);
            if (!_playing || !emission.enabled || !gameObject.activeInHierarchy)
            {
                return;
            }
            _emitCarry += emission.rateOverTime.Average * emission.rateOverTimeMultiplier * deltaTime;
            int whole = (int)_emitCarry;
            _emitCarry -= whole;
            Add(whole, main.startLifetime.Average);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }

            /// <summary>
            /// Curve mode reads the curve once at 0.5 and scales it, and TwoCurves falls back to
            /// the constants. Unity instead evaluates curves over time or per particle rather than
            /// using one average.
            /// </summary>
            internal float Average => mode == ParticleSystemCurveMode.Curve && curve != null ? curveMultiplier * curve.Evaluate(0.5f) : (constantMin + constantMax) * 0.5f;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startSize;
            public float startLifetime;
        }

        public abstract class Module
        {
            public bool enabled;

            internal Module Copy() => (Module)MemberwiseClone();
        }

        public sealed class MainModule : Module
        {
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startSizeX = 1f;
            public MinMaxCurve startSizeY = 1f;
            public MinMaxCurve startSizeZ = 1f;
            public float startSizeMultiplier = 1f;
            public MinMaxCurve startRotation;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve gravityModifier;

            public MainModule() { enabled = true; }
        }

        public sealed class EmissionModule : Module
        {
            public MinMaxCurve rateOverTime = 10f;

            public EmissionModule() { enabled = true; }

            public float rateOverTimeMultiplier = 1f;
        }

        public sealed class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float angle = 25f;
            public Vector3 scale = Vector3.one;
            public Vector3 position;
            public Vector3 rotation;

            public ShapeModule() { enabled = true; }
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        public sealed class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size = 1f;
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color = Color.white;
        }

        public sealed class RotationOverLifetimeModule : Module
        {
            public MinMaxCurve z;
        }

        public sealed class TextureSheetAnimationModule : Module
        {
            public int numTilesX = 1;
            public int numTilesY = 1;
            public ParticleSystemAnimationType animation;
            public MinMaxCurve frameOverTime;
            public int cycleCount = 1;
            public MinMaxCurve startFrame;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private List<ParticleSystemVertexStream> _streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public bool enableGPUInstancing { get; set; } = true;

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { _streams = new List<ParticleSystemVertexStream>(streams); }
        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { streams.Clear(); streams.AddRange(_streams); }
    }
}
