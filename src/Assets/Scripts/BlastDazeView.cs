/*
 * Turns grenade blasts near the player into a daze felt through the screen and the ears. Awake
 * subscribes to the Exploded event of PlayerGrenades. Each blast's distance from chest height
 * becomes a closeness, and BlastDaze decides whether that starts a new daze and the whine. Update
 * then ticks BlastDaze every frame, writing Ring to the mixer cutoff and Pulse to the Volume
 * weight. Once the daze has faded and the warm frames are spent, the component turns itself off,
 * so it does no work at rest.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace ChainmailAndLead
{
    /// <summary>
    /// What being caught in a throw's ring looks and sounds like: a post-processing
    /// Volume weighted by the pulse, a mixer low-pass lowered by the ring, and a
    /// whine played at the blast's closeness.
    /// </summary>
    [RequireComponent(typeof(PlayerGrenades), typeof(Health))]
    public class BlastDazeView : MonoBehaviour
    {
        /// <summary>
        /// The exposed mixer parameter that Update, Rest and OnDestroy write the low-pass cutoff
        /// to.
        /// </summary>
        private const string cutoffParameter = "DazeCutoff";
        /// <summary>
        /// Distance is measured from this height above the transform, so a blast right at the
        /// player's feet is 1.4 away, not 0.
        /// </summary>
        private const float chestHeight = 1.4f;
        /// <summary>
        /// While warming is above zero, Update stays enabled and leaves the Volume as it is even
        /// with no daze running.
        /// </summary>
        private const int warmFrames = 3;

        [SerializeField]
        private BlastDazeData data;

        [SerializeField]
        private Volume pulseVolume;

        [SerializeField]
        private AudioMixer mixer;

        private PlayerGrenades grenades;
        private Health health;
        private BlastDaze daze;
        private AudioSource whine;
        private int warming;

        private void Awake()
        {
            grenades = GetComponent<PlayerGrenades>();
            health = GetComponent<Health>();
            daze = new BlastDaze(data);

            whine = gameObject.AddComponent<AudioSource>();
            whine.playOnAwake = false;
            whine.spatialBlend = 0f;
            whine.clip = data.toneClip;

            grenades.Exploded += HandleExploded;
        }

        private void Start()
        {
            // Touch the Volume for a few frames, so the first throw hitches nowhere.
            warming = warmFrames;
            // A weight just above zero with the Volume enabled makes it render during the warm
            // frames without changing what is seen.
            pulseVolume.weight = 0.001f;
            pulseVolume.enabled = true;
            // Keeps Update running for the warm frames, even though nothing has hit yet.
            enabled = true;
        }

        private void OnDisable()
        {
            Rest();
        }

        private void OnDestroy()
        {
            grenades.Exploded -= HandleExploded;
            mixer.SetFloat(cutoffParameter, data.openCutoff);
        }

        private void HandleExploded(Vector3 center, float _)
        {
            // No daze for a dead player or a paused game; Update would clear one at once anyway.
            if (health.IsDead || Time.timeScale == 0f) return;

            var closeness = BlastDaze.Closeness(
                Vector3.Distance(center, transform.position + Vector3.up * chestHeight),
                data.reach, data.closenessCurve);

            // Out of reach, or weaker than the daze already running: no new daze and no whine.
            if (!daze.Hit(closeness)) return;

            if (whine.clip != null)
            {
                // Louder the closer the blast: toneVolume 0.6 at closeness 0.5 plays at 0.3.
                whine.volume = data.toneVolume * closeness;
                whine.Play();
            }

            // Wakes Update, which switches itself off after each daze ends.
            enabled = true;
        }

        private void Update()
        {
            if (warming > 0)
            {
                --warming;
                // Warm-up over with no daze running: takes the Volume back off its tiny warm
                // weight.
                if (warming == 0 && !daze.Active) Rest();
            }

            if (health.IsDead || Time.timeScale == 0f)
            {
                // Dead or paused: the daze ends at once.
                daze.Clear();
                whine.Stop();
            }
            else
            {
                daze.Tick(Time.deltaTime);
            }

            if (daze.Active)
            {
                // Ring 0 gives openCutoff and ring 1 gives dullCutoff, with values between falling
                // by equal ratios.
                mixer.SetFloat(cutoffParameter, BlastDaze.Cutoff(daze.Ring, data.openCutoff, data.dullCutoff));

                var quality = GameSettings.HighQuality;
                // On low quality the Volume stays off at zero weight, but the muffling still
                // follows the ring.
                pulseVolume.weight = quality ? daze.Pulse : 0f;
                pulseVolume.enabled = quality && daze.Pulse > 0f;
            }
            else if (warming == 0)
            {
                Rest();
                // Turning off also calls OnDisable, which runs Rest a second time to the same end
                // state.
                enabled = false;
            }
        }

        // Back to rest: open filter, Volume off.
        private void Rest()
        {
            pulseVolume.enabled = false;
            pulseVolume.weight = 0f;
            mixer.SetFloat(cutoffParameter, data.openCutoff);
        }
    }
}
