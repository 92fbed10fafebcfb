using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A critically damped spring over a Vector3, integrated by exact decay rather than per
    /// frame: after Kick(peak) the value rises to peak and settles back close to rest over
    /// returnTime, at any frame rate and without oscillation. Kick adds to a motion that is
    /// still returning, so a recoil is not stepped over by the one behind it.
    /// </summary>
    public class Spring
    {
        private const float settle = 5.8f;
        private const float e = 2.7182817f;
        // Longer frames are clamped to this step.
        private const float maxStep = 0.1f;
        // A return shorter than this is one instant and a precision problem.
        private const float shortestReturn = 0.01f;
        private const float rest = 1e-10f;

        private float frequency;

        public Vector3 Value { get; private set; }
        public Vector3 Velocity { get; private set; }

        public Spring(float returnTime)
        {
            SetReturnTime(returnTime);
        }

        public void SetReturnTime(float returnTime)
        {
            // The return time is floored at 0.01. For example, 0.5 gives a frequency of 11.6 per
            // second.
            frequency = settle / Mathf.Max(returnTime, shortestReturn);
        }

        public void Kick(Vector3 peak)
        {
            // A critically damped kick from rest peaks at velocity / (frequency × e), at time
            // 1/frequency. Scaling by frequency × e makes that peak equal to the peak given.
            Velocity += peak * (frequency * e);
        }

        public void Clear()
        {
            Value = Vector3.zero;
            Velocity = Vector3.zero;
        }

        public void Step(float deltaTime)
        {
            // Motion below 1e-10 squared is snapped to zero and left alone.
            if (Value.sqrMagnitude < rest && Velocity.sqrMagnitude < rest)
            {
                Value = Vector3.zero;
                Velocity = Vector3.zero;
                return;
            }

            // A long frame advances the spring by at most 0.1.
            float dt = Mathf.Min(deltaTime, maxStep);
            float decay = Mathf.Exp(-frequency * dt);
            // This is the exact critically damped solution over dt: value (x + (v +
            // ωx)dt)e^(−ωdt), velocity (v − ω(v + ωx)dt)e^(−ωdt).
            var impulse = (Velocity + frequency * Value) * dt;
            Value = (Value + impulse) * decay;
            Velocity = (Velocity - frequency * impulse) * decay;
        }
    }
}
