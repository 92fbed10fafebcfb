using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The numbers of being caught in a throw's ring and hearing it: the ears cutting out
    /// first and coming back, the world pulsing a moment. All the per-frame arithmetic
    /// of BlastDazeView, kept where it can be run without a Volume, a mixer or a clip.
    /// </summary>
    public class BlastDaze
    {
        private readonly BlastDazeData data;
        private float pulseStrength;
        private float ringStrength;
        private float time = float.PositiveInfinity;

        public BlastDaze(BlastDazeData data)
        {
            this.data = data;
        }

        public float Pulse { get; private set; }
        public float Ring { get; private set; }
        public bool Active => Pulse > 0f || Ring > 0f;

        /// <summary>
        /// 1 at dead centre, 0 at the ring's edge and beyond, bent by the curve.
        /// </summary>
        public static float Closeness(float distance, float reach, float curve)
        {
            return Mathf.Pow(Mathf.Clamp01(1f - distance / Mathf.Max(reach, 1e-3f)), curve);
        }

        /// <summary>
        /// The eyes: up over the attack, down over the rest.
        /// </summary>
        public static float PulseShape(float t, float attack, float total)
        {
            if (t <= 0f || t >= total) return 0f;
            return t < attack
                ? Mathf.SmoothStep(0f, 1f, t / Mathf.Max(attack, 1e-3f))
                : Mathf.SmoothStep(1f, 0f, (t - attack) / Mathf.Max(total - attack, 1e-3f));
        }

        /// <summary>
        /// The ears: full up over the attack, holding, then down over the rest.
        /// </summary>
        public static float RingShape(float t, float attack, float hold, float total)
        {
            if (t <= 0f || t >= total) return 0f;
            if (t < attack) return t / Mathf.Max(attack, 1e-3f);

            var held = attack + hold;
            return t < held
                ? 1f
                : Mathf.SmoothStep(1f, 0f, (t - held) / Mathf.Max(total - held, 1e-3f));
        }

        /// <summary>
        /// The low-pass cutoff the ring asks for, down an equal-ratio curve from open to dull.
        /// </summary>
        public static float Cutoff(float ring, float open, float dull)
        {
            return open * Mathf.Pow(dull / open, Mathf.Clamp01(ring));
        }

        /// <summary>
        /// Whether a throw at this closeness starts a new daze: a harder shell before the
        /// last one has faded reaches, a slighter one does not.
        /// </summary>
        public bool Hit(float closeness)
        {
            if (closeness <= 0f || closeness < Mathf.Max(Pulse, Ring) || (time < data.ringAttack && closeness < ringStrength)) return false;

            pulseStrength = closeness;
            ringStrength = closeness;
            time = 0f;
            Tick(0f);
            return true;
        }

        public void Tick(float deltaTime)
        {
            time += deltaTime;
            Pulse = pulseStrength * PulseShape(time, data.pulseAttack, data.pulseSeconds);
            Ring = ringStrength * RingShape(time, data.ringAttack, data.ringHold, data.ringSeconds);
        }

        public void Clear()
        {
            pulseStrength = 0f;
            ringStrength = 0f;
            Pulse = 0f;
            Ring = 0f;
            time = float.PositiveInfinity;
        }
    }
}
