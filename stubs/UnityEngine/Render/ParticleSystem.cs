// Stands in for the Unity engine: ParticleSystem keeps its module settings (modules are structs that write
// through to the system) and a particle list. The list is simulated plainly whenever the system is asked
// about it: particles age and move with Time.time, and a playing system emits by rate and bursts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public float maxParticleSize { get; set; } = 0.5f;

        internal override bool LocalBounds(out Bounds b, out bool world)
        {
            var ps = GetComponent<ParticleSystem>();
            world = ps != null && ps.St.simulationSpace == ParticleSystemSimulationSpace.World;
            b = new Bounds(world ? transform.position : Vector3.zero, Vector3.zero);
            if (ps == null) return true;
            bool first = true;
            foreach (var p in ps.Alive())
            {
                var pb = new Bounds(p.position, Vector3.one * p.startSize);
                if (first) { b = pb; first = false; } else b.Encapsulate(pb);
            }
            return true;
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves:
                        return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) : Color.white;
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                    default: return colorMax;
                }
            }
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = new MinMaxCurve(count); }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasColor, hasLifetime, hasSize;
            Vector3 _position; Color32 _color; float _lifetime, _size;
            public Vector3 position { get => _position; set { _position = value; hasPosition = true; } }
            public Color32 startColor { get => _color; set { _color = value; hasColor = true; } }
            public float startLifetime { get => _lifetime; set { _lifetime = value; hasLifetime = true; } }
            public float startSize { get => _size; set { _size = value; hasSize = true; } }
        }

        // All settings and the live particles; a memberwise copy of the system takes its own copy on first use.
        internal sealed class Settings
        {
            public ParticleSystem owner;
            public float duration = 5f;
            public bool loop = true, prewarm, playOnAwake = true, startRotation3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotationX, startRotationY, startRotationZ, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public int maxParticles = 1000;
            public bool emissionEnabled = true; public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0];
            public bool shapeEnabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
            public Vector3 shapeRotation, shapeScale = Vector3.one;
            public bool velEnabled; public MinMaxCurve velX, velY, velZ, orbX, orbY, orbZ, orbOffX, orbOffY, orbOffZ;
            public ParticleSystemSimulationSpace velSpace = ParticleSystemSimulationSpace.Local;
            public bool limitEnabled; public MinMaxCurve drag;
            public bool colorEnabled; public MinMaxGradient colorOverLifetime = Color.white;
            public bool sizeEnabled; public MinMaxCurve sizeOverLifetime = 1f;
            public bool rotEnabled, rotSeparate; public MinMaxCurve rotX, rotY, rotZ = new MinMaxCurve(Mathf.PI / 4f);
            public bool noiseEnabled; public MinMaxCurve noiseStrength = 1f, scrollSpeed; public float frequency = 0.5f; public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
            public bool collisionEnabled; public ParticleSystemCollisionType collisionType = ParticleSystemCollisionType.Planes; public ParticleSystemCollisionMode collisionMode;
            public ParticleSystemCollisionQuality collisionQuality; public MinMaxCurve dampenCurve, lifetimeLoss;
            public List<Particle> particles = new List<Particle>();
            public Settings Copy(ParticleSystem to)
            {
                var s = (Settings)MemberwiseClone();
                s.owner = to; s.particles = new List<Particle>(particles); s.bursts = (Burst[])bursts.Clone();
                return s;
            }
        }

        static int _seeds = 1;
        Settings _st;
        readonly System.Random _rng = new System.Random(_seeds++ * 7919);
        bool _playing = true, _emitting = true, _paused;
        float _time, _last = Time.time, _acc;

        // A particle system always comes with its renderer, as in the engine.
        internal override void OnAttached() { if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }

        internal Settings St { get { if (_st == null) _st = new Settings { owner = this }; else if (_st.owner != this) _st = _st.Copy(this); return _st; } }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying { get { Advance(); return _playing && !_paused; } }
        public bool isPaused { get { Advance(); return _paused; } }
        public bool isStopped { get { Advance(); return !_playing && !_paused; } }
        public bool isEmitting { get { Advance(); return _playing && _emitting && !_paused; } }
        public int particleCount { get { Advance(); return St.particles.Count; } }

        IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                bool fresh = !ps._playing || !ps._emitting;
                if (fresh) { ps._time = 0f; ps._acc = 0f; }
                ps._playing = ps._emitting = true; ps._paused = false; ps._last = Time.time;
                // A prewarmed looping system starts as if it had already run one whole cycle.
                if (fresh && ps.St.prewarm && ps.St.loop) ps.Simulate(ps.St.duration);
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Family(withChildren)) { ps.Advance(); if (ps._playing) ps._paused = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.Advance();
                ps._emitting = false; ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.St.particles.Clear(); ps._playing = false; }
                else if (ps.St.particles.Count == 0) ps._playing = false;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Family(withChildren)) { ps.Advance(); ps.St.particles.Clear(); } }

        public void Emit(int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(default, 0f);
            if (count > 0 && !_playing) { _playing = true; _emitting = false; _last = Time.time; }
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(emitParams, 0f);
            if (count > 0 && !_playing) { _playing = true; _emitting = false; _last = Time.time; }
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Advance();
            var list = St.particles;
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), list.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = list[offset + i];
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            Advance();
            var list = St.particles;
            int n = Math.Min(size, particles.Length);
            list.RemoveRange(Math.Min(offset, list.Count), list.Count - Math.Min(offset, list.Count));
            for (int i = 0; i < n && list.Count < St.maxParticles; i++) if (particles[i].remainingLifetime > 0f) list.Add(particles[i]);
            if (list.Count > 0) _playing = true;
        }

        internal IEnumerable<Particle> Alive() { Advance(); return St.particles; }

        float Rand() => (float)_rng.NextDouble();

        // Runs the plain simulation from the last look up to Time.time.
        void Advance()
        {
            float now = Time.time, dt = now - _last;
            if (dt < -1f) _last = now;
            if (dt <= 0f) return;
            _last = now;
            if (_playing && !_paused) Simulate(dt);
        }

        void Simulate(float dt)
        {
            var s = St;
            Step(dt);
            if (_emitting && s.emissionEnabled)
            {
                float t0 = _time, t1 = _time + dt, norm = s.duration > 0f ? (t0 % s.duration) / s.duration : 0f;
                _acc += Mathf.Max(0f, s.rateOverTime.Evaluate(norm, Rand())) * dt;
                int n = (int)_acc; _acc -= n;
                for (int i = 0; i < n; i++) Spawn(default, dt * (1f - (i + 0.5f) / n));
                foreach (var b in s.bursts)
                    for (int k = 0; ; k++)
                    {
                        float at = b.time + k * s.duration;
                        if (at >= t1 || (!s.loop && k > 0) || s.duration <= 0f) break;
                        if (at >= t0) { int c = (int)b.count.Evaluate(0f, Rand()); for (int i = 0; i < c; i++) Spawn(default, t1 - at); }
                    }
                _time = t1;
                if (!s.loop && _time >= s.duration) _emitting = false;
            }
            else if (_emitting) _time += dt;
            if (!_emitting && s.particles.Count == 0) _playing = false;
        }

        void Step(float dt)
        {
            var list = St.particles;
            // Gravity is the fixed vector (0, -9.81, 0) here, and Spawn passes the same value into
            // Move. Unity scales Physics.gravity instead, so changing physics gravity has no
            // effect on these particles.
            Vector3 g = new Vector3(0f, -9.81f, 0f);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var p = list[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { list.RemoveAt(i); continue; }
                list[i] = Move(p, dt, g);
            }
        }

        /// <summary>
        /// Only gravity, the x/y/z velocity over lifetime, drag and z rotation act on a particle
        /// here. Noise, collision, orbital velocity and separate-axis rotation are stored as
        /// settings but never move or turn a particle, while Unity applies each of them.
        /// </summary>
        Particle Move(Particle p, float dt, Vector3 g)
        {
            var s = St;
            float age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
            p.velocity += g * s.gravityModifier.Evaluate(age, 0.5f) * dt;
            Vector3 extra = s.velEnabled ? new Vector3(s.velX.Evaluate(age, 0.5f), s.velY.Evaluate(age, 0.5f), s.velZ.Evaluate(age, 0.5f)) : Vector3.zero;
            if (s.velEnabled && s.velSpace == ParticleSystemSimulationSpace.Local && s.simulationSpace == ParticleSystemSimulationSpace.World) extra = transform.TransformDirection(extra);
            if (s.limitEnabled) p.velocity *= Mathf.Clamp01(1f - s.drag.Evaluate(age, 0.5f) * dt);
            p.position += (p.velocity + extra) * dt;
            if (s.rotEnabled) p.rotation += s.rotZ.Evaluate(age, 0.5f) * Mathf.Rad2Deg * dt;
            return p;
        }

        void Spawn(EmitParams e, float age)
        {
            var s = St;
            if (s.particles.Count >= s.maxParticles) return;
            Vector3 local = Vector3.zero, dir = Vector3.forward;
            if (s.shapeEnabled) Shape(s, out local, out dir);
            float life = e.hasLifetime ? e.startLifetime : s.startLifetime.Evaluate(0f, Rand());
            bool world = s.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 pos = e.hasPosition ? e.position : (world ? transform.TransformPoint(local) : local);
            if (world && !e.hasPosition) dir = transform.TransformDirection(dir);
            var p = new Particle
            {
                position = pos,
                velocity = dir * s.startSpeed.Evaluate(0f, Rand()),
                startSize = e.hasSize ? e.startSize : s.startSize.Evaluate(0f, Rand()),
                startColor = e.hasColor ? e.startColor : (Color32)s.startColor.Evaluate(0f, Rand()),
                startLifetime = life,
                remainingLifetime = life,
                rotation3D = new Vector3(s.startRotationX.Evaluate(0f, Rand()), s.startRotationY.Evaluate(0f, Rand()), s.startRotationZ.Evaluate(0f, Rand())) * Mathf.Rad2Deg,
            };
            p.rotation = p.rotation3D.z;
            if (age > 0f)
            {
                p.remainingLifetime -= age;
                if (p.remainingLifetime <= 0f) return;
                p = Move(p, age, new Vector3(0f, -9.81f, 0f));
            }
            s.particles.Add(p);
        }

        void Shape(Settings s, out Vector3 local, out Vector3 dir)
        {
            Vector3 p = Vector3.zero, d = Vector3.forward;
            // Mesh, renderer, sprite, edge and donut shapes have no case here, so they emit from
            // the origin straight along +Z, unlike Unity, which uses each shape's geometry.
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    d = RandomDirection();
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere) d.z = Mathf.Abs(d.z);
                    p = d * s.radius * Mathf.Pow(Rand(), 1f / 3f);
                    break;
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.ConeVolume:
                case ParticleSystemShapeType.Circle:
                    {
                        float a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(Rand());
                        var disc = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * r;
                        p = disc * s.radius;
                        d = s.shapeType == ParticleSystemShapeType.Circle ? disc.normalized : (Vector3.forward + disc * Mathf.Tan(s.angle * Mathf.Deg2Rad)).normalized;
                        break;
                    }
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                case ParticleSystemShapeType.Rectangle:
                    // BoxShell and BoxEdge fill the whole unit box like Box here, while Unity
                    // emits from the box's faces or its edges.
                    p = new Vector3(Rand() - 0.5f, Rand() - 0.5f, s.shapeType == ParticleSystemShapeType.Rectangle ? 0f : Rand() - 0.5f);
                    break;
            }
            var rot = Quaternion.Euler(s.shapeRotation);
            local = rot * Vector3.Scale(p, s.shapeScale);
            dir = rot * d;
        }

        Vector3 RandomDirection()
        {
            float z = Rand() * 2f - 1f, a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z);
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public float duration { get => S.duration; set => S.duration = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool prewarm { get => S.prewarm; set => S.prewarm = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public bool startRotation3D { get => S.startRotation3D; set => S.startRotation3D = value; }
            public MinMaxCurve startRotation { get => S.startRotationZ; set => S.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => S.startRotationX; set => S.startRotationX = value; }
            public MinMaxCurve startRotationY { get => S.startRotationY; set => S.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => S.startRotationZ; set => S.startRotationZ = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.emissionEnabled; set => S.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => S.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.shapeEnabled; set => S.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float angle { get => S.angle; set => S.angle = value; }
            public Vector3 rotation { get => S.shapeRotation; set => S.shapeRotation = value; }
            public Vector3 scale { get => S.shapeScale; set => S.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.velEnabled; set => S.velEnabled = value; }
            public ParticleSystemSimulationSpace space { get => S.velSpace; set => S.velSpace = value; }
            public MinMaxCurve x { get => S.velX; set => S.velX = value; }
            public MinMaxCurve y { get => S.velY; set => S.velY = value; }
            public MinMaxCurve z { get => S.velZ; set => S.velZ = value; }
            public MinMaxCurve orbitalX { get => S.orbX; set => S.orbX = value; }
            public MinMaxCurve orbitalY { get => S.orbY; set => S.orbY = value; }
            public MinMaxCurve orbitalZ { get => S.orbZ; set => S.orbZ = value; }
            public MinMaxCurve orbitalOffsetX { get => S.orbOffX; set => S.orbOffX = value; }
            public MinMaxCurve orbitalOffsetY { get => S.orbOffY; set => S.orbOffY = value; }
            public MinMaxCurve orbitalOffsetZ { get => S.orbOffZ; set => S.orbOffZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.limitEnabled; set => S.limitEnabled = value; }
            public MinMaxCurve drag { get => S.drag; set => S.drag = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.colorEnabled; set => S.colorEnabled = value; }
            public MinMaxGradient color { get => S.colorOverLifetime; set => S.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.sizeEnabled; set => S.sizeEnabled = value; }
            public MinMaxCurve size { get => S.sizeOverLifetime; set => S.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.rotEnabled; set => S.rotEnabled = value; }
            public bool separateAxes { get => S.rotSeparate; set => S.rotSeparate = value; }
            public MinMaxCurve x { get => S.rotX; set => S.rotX = value; }
            public MinMaxCurve y { get => S.rotY; set => S.rotY = value; }
            public MinMaxCurve z { get => S.rotZ; set => S.rotZ = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.noiseEnabled; set => S.noiseEnabled = value; }
            public MinMaxCurve strength { get => S.noiseStrength; set => S.noiseStrength = value; }
            public float frequency { get => S.frequency; set => S.frequency = value; }
            public MinMaxCurve scrollSpeed { get => S.scrollSpeed; set => S.scrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => S.noiseQuality; set => S.noiseQuality = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; }
            Settings S => s.St;
            public bool enabled { get => S.collisionEnabled; set => S.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => S.collisionType; set => S.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => S.collisionMode; set => S.collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => S.collisionQuality; set => S.collisionQuality = value; }
            public MinMaxCurve dampen { get => S.dampenCurve; set => S.dampenCurve = value; }
            public MinMaxCurve lifetimeLoss { get => S.lifetimeLoss; set => S.lifetimeLoss = value; }
        }
    }
}
