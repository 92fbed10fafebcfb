// Stand-in for Unity's ParticleSystem: keeps its main module's size multiplier and counts what it is told to
// emit. Simulates and draws nothing.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        private float startSizeMultiplier = 1f;

        // Stand-in only: how many particles it has been told to emit, in all.
        public int emitted { get; private set; }

        public MainModule main => new MainModule(this);

        public void Emit(int count) => emitted += Mathf.Max(count, 0);

        public void Emit(EmitParams emitParams, int count) => Emit(count);

        // As in Unity, a handle onto the system: setting it on a copy sets the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public float startSizeMultiplier
            {
                get => system.startSizeMultiplier;
                set => system.startSizeMultiplier = value;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }
}
