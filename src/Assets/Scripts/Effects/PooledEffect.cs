using System;
using UnityEngine;

namespace ChainmailAndLead
{
    // A pooled effect that hands itself back to its pool once its lifetime runs out.
    public class PooledEffect : MonoBehaviour
    {
        [SerializeField] private float lifetime = 1f;

        private Action<PooledEffect> release;
        private float timer;

        public void Play(Action<PooledEffect> release)
        {
            // Calling this again restarts the lifetime and replaces the release target.
            this.release = release;
            timer = lifetime;
        }

        private void Update()
        {
            // Counts scaled time, so a stopped clock holds the effect.
            timer -= Time.deltaTime;
            if (timer <= 0f) release(this);
        }
    }
}
