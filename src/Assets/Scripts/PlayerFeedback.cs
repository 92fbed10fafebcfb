using UnityEngine;

namespace ChainmailAndLead
{
    /// Sound and hit-flash for weapon events, which the combat scripts raise
    /// and know nothing of. Gunshots play on a pool of voices all their own,
    /// so a shot taken while the last one's tail is ringing does not cut it
    /// off. Each shot plays its crack on one pool and its tail on another.
    /// Sounds are carried per weapon, and the tail too, so a rifle's reverb
    /// never plays behind a pistol.
    [RequireComponent(typeof(PlayerController), typeof(PlayerWeapon), typeof(Health))]
    public class PlayerFeedback : MonoBehaviour
    {
        private const int shotVoiceCount = 4;

        // Highest priority, so other sounds never cut the player's off.
        private const int playerPriority = 0;

        [SerializeField] private AudioSource source;
        [SerializeField] private float fireVolume = 0.7f;
        [SerializeField] private float tailVolume = 0.5f;
        [SerializeField] private int tailVoiceCount = 6;
        [SerializeField] private PlayerCamera playerCamera;
        [SerializeField] private float hurtShake = 0.4f;
        [SerializeField] private AudioClip hurtSound;
        [SerializeField] private AudioClip rollSound;

        [Header("Hit confirm: one at random of each; none: silent")]
        [SerializeField] private AudioClip[] hitConfirmSounds;
        [SerializeField] private AudioClip[] headshotConfirmSounds;
        [SerializeField] private AudioClip[] armourConfirmSounds;
        [SerializeField] private AudioClip[] killConfirmSounds;
        [SerializeField] private float confirmVolume = 0.6f;
        [SerializeField] private float killConfirmVolume = 0.8f;
        [SerializeField] private float confirmGap = 0.1f;

        private PlayerController mover;
        private PlayerWeapon weapon;
        private PlayerGrenades grenades;
        private Health health;
        private float lastHealth;
        private float lastMinorConfirm;
        private AudioSource[] shotVoices;
        private AudioSource[] tailVoices;
        private int nextShotVoice;
        private int nextTailVoice;

        private void Awake()
        {
            mover = GetComponent<PlayerController>();
            weapon = GetComponent<PlayerWeapon>();
            grenades = GetComponent<PlayerGrenades>();
            health = GetComponent<Health>();

            weapon.Fired += HandleFired;
            weapon.ReloadStarted += HandleReloadStarted;
            weapon.Hit += HandleHit;
            grenades.Hit += HandleHit;
            mover.Rolled += HandleRolled;
            health.Changed += HandleHealthChanged;
            // Minus infinity makes the first body or armour confirm always due.
            lastMinorConfirm = float.NegativeInfinity;

            source.priority = playerPriority;
            shotVoices = Voices("ShotVoice", shotVoiceCount);
            // At least one voice, since PlayOn wraps its index by the pool's length.
            tailVoices = Voices("TailVoice", Mathf.Max(1, tailVoiceCount));
            nextShotVoice = 0;
            nextTailVoice = 0;
        }

        /// A pool of voices on this source's mixer group, so they pass
        /// through the same mix. They live under the source in the
        /// hierarchy, so nothing else is added by hand to the scene.
        private AudioSource[] Voices(string name, int count)
        {
            var voices = new AudioSource[count];
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject(name);
                // With world position not kept, a fresh object's zero local offset places the
                // voice on the source.
                go.transform.SetParent(source.transform, false);
                var voice = go.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.priority = playerPriority;
                // Copied once here; a later change to the source's group is not followed by the
                // voices.
                voice.outputAudioMixerGroup = source.outputAudioMixerGroup;
                voices[i] = voice;
            }

            return voices;
        }

        private void Start()
        {
            // Taken in Start, after every Awake, as the baseline the first change is compared
            // with.
            lastHealth = health.Current;
        }

        private void OnDestroy()
        {
            weapon.Fired -= HandleFired;
            weapon.ReloadStarted -= HandleReloadStarted;
            weapon.Hit -= HandleHit;
            grenades.Hit -= HandleHit;
            mover.Rolled -= HandleRolled;
            health.Changed -= HandleHealthChanged;
        }

        private void HandleFired()
        {
            var data = weapon.Current;
            // One pitch for crack and tail, so the two halves of a shot match.
            float pitch = Random.Range(0.96f, 1.04f);
            PlayOn(shotVoices, ref nextShotVoice, ImpactEffects.Any(data.shotSounds), fireVolume, pitch);
            PlayOn(tailVoices, ref nextTailVoice, ImpactEffects.Any(data.tailSounds), tailVolume, pitch);
        }

        /// Round-robin over the pool: the next voice in turn takes the clip.
        private static void PlayOn(AudioSource[] voices, ref int next, AudioClip clip, float volume, float pitch)
        {
            // A missing clip takes no voice and does not advance the turn.
            if (clip == null) return;

            var voice = voices[next];
            // With every voice busy, the next shot takes over the one that started longest ago.
            // With four shot voices, the fifth shot cuts off the first.
            next = (next + 1) % voices.Length;

            voice.clip = clip;
            voice.volume = volume;
            voice.pitch = pitch;

            voice.Play();
        }

        private void HandleReloadStarted()
        {
            // One of the weapon's reload sounds at random, if it has any.
            var reload = ImpactEffects.Any(weapon.Current.reloadSounds);
            if (reload != null)
                source.PlayOneShot(reload);
        }

        private void HandleRolled()
        {
            source.PlayOneShot(rollSound);
        }

        private void HandleHit(HitConfirm confirm)
        {
            // One confirm per hit, the minor ones spaced by the gap; a kill
            // adds its own sound.
            var heard = Heard(confirm);
            if (heard != HitConfirm.None && ConfirmDue(heard, Time.time, lastMinorConfirm, confirmGap))
            {
                // Only body and armour confirms stamp the gap. Headshots neither wait for it nor
                // reset it.
                if (heard == HitConfirm.Body || heard == HitConfirm.Armour)
                    lastMinorConfirm = Time.time;

                // A helmet confirm lands in the last branch and plays the armour sounds.
                PlayConfirm(
                    heard == HitConfirm.Headshot ? headshotConfirmSounds :
                    heard == HitConfirm.Body ? hitConfirmSounds : armourConfirmSounds,
                    confirmVolume);
            }

            // Read from the raw confirm, so a kill sounds even alongside a headshot or helmet
            // confirm.
            if ((confirm & HitConfirm.Kill) != 0)
                PlayConfirm(killConfirmSounds, killConfirmVolume);
        }

        private void PlayConfirm(AudioClip[] clips, float volume)
        {
            var clip = ImpactEffects.Any(clips);
            if (clip != null) source.PlayOneShot(clip, volume);
        }

        /// Which flavour of hit confirm is heard, if any. Helmet outranks
        /// headshot; a kill silences the body and armour report, since the
        /// kill has a sound of its own.
        public static HitConfirm Heard(HitConfirm confirm)
        {
            if ((confirm & HitConfirm.Helmet) != 0) return HitConfirm.Helmet;
            if ((confirm & HitConfirm.Headshot) != 0) return HitConfirm.Headshot;
            // Reached only without a head bit, so a kill to the head still plays the headshot or
            // helmet confirm.
            if ((confirm & HitConfirm.Kill) != 0) return HitConfirm.None;
            if ((confirm & HitConfirm.Armour) != 0) return HitConfirm.Armour;
            // Body, or None when no bit that makes a sound is set.
            return confirm & HitConfirm.Body;
        }

        /// A helmet or headshot confirm always sounds. The rest sound at
        /// most once per gap.
        public static bool ConfirmDue(HitConfirm heard, float now, float lastMinor, float gap)
        {
            switch (heard)
            {
                case HitConfirm.Headshot:
                case HitConfirm.Helmet:
                    return true;
            }

            // With a gap of 0.1, after a confirm at 1.00, one at 1.05 is silent and one at 1.10
            // sounds.
            return now - lastMinor >= gap;
        }

        private void HandleHealthChanged(Health changed)
        {
            // The event carries no amount, so hurt is found by comparing with the last value seen.
            // A heal or equal value is only recorded.
            if (health.Current < lastHealth)
            {
                source.PlayOneShot(hurtSound);
                playerCamera.AddShake(hurtShake);
            }

            lastHealth = health.Current;
        }
    }
}
