// Stand-in for UnityEngine's ParticleSystem: its settings and counts are kept, nothing is simulated or drawn.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        // Module values live on the system; the module structs read and write through it.
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve _startSize = new MinMaxCurve(1f);
        internal MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        internal int _maxParticles = 1000;
        internal bool _loop = true;
        internal float _duration = 5f;
        internal bool _playOnAwake = true;
        internal MinMaxCurve _rateOverTime = new MinMaxCurve(10f);
        internal bool _emissionEnabled = true;
        private bool _playing;
        public int particleCount { get; private set; }
        // Host: every particle asked for through Emit.
        public int TotalEmitted { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => _playing && gameObject.activeInHierarchy;
        public bool isStopped => !_playing;
        public bool isEmitting => isPlaying && _emissionEnabled;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playing = true;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = true;
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            _playing = false;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = false;
        }
        public void Pause() => _playing = false;
        public void Clear() => particleCount = 0;
        public void Emit(int count)
        {
            if (count <= 0) return;
            TotalEmitted += count;
            particleCount = Mathf.Min(particleCount + count, _maxParticles);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public MinMaxGradient(Color color) { this.color = color; colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve(f);
        }
    }
}
