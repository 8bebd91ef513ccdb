// Stand-in for UnityEngine's ParticleSystem: its settings and counts are kept, nothing is simulated or drawn.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        // Module values live on the system; the module structs read and write through it.
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve _startSize = new MinMaxCurve(1f);
        internal int _maxParticles = 1000;
        private bool _playing;
        public int particleCount { get; private set; }
        // Host: every particle asked for through Emit.
        public int TotalEmitted { get; private set; }

        public MainModule main => new MainModule(this);
        public bool isPlaying => _playing && gameObject.activeInHierarchy;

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
        public void Emit(int count)
        {
            if (count <= 0) return;
            TotalEmitted += count;
            // particleCount only grows here, capped at maxParticles; in Unity it falls as
            // particles reach the end of their lifetime.
            particleCount = Mathf.Min(particleCount + count, _maxParticles);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public MinMaxGradient(Color color) { this.color = color; colorMin = color; colorMax = color; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constant; constantMax = constant; }
        }
    }
}
