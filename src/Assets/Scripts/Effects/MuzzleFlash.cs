using UnityEngine;

namespace ChainmailAndLead
{
    // One burst per shot: a flash and a fireball at the muzzle, a cone
    // racing forward, a cloud of smoke and a shell thrown to the side, plus
    // a short light. The particles are emitted explicitly through
    // EmitParams; heavy shots scale the flash up.
    public class MuzzleFlash : MonoBehaviour
    {
        [SerializeField] private float lightTime = 0.03f;
        [SerializeField] private float heavyScale = 1.4f;

        [SerializeField] private float coneSpeed = 6f;

        [SerializeField] private float shellSpeed = 2.2f;

        [SerializeField] private ParticleSystem flash;

        [SerializeField] private ParticleSystem fireball;

        [SerializeField] private ParticleSystem flashCone;

        [SerializeField] private ParticleSystem smoke;

        [SerializeField] private ParticleSystem shells;

        [SerializeField] private Light flashLight;

        private float lightTimer;
        private float flashSize;
        private float fireballSize;
        private float coneSize;
        private float lightIntensity;

        private void Awake()
        {
            // The base sizes are cached once, so each shot scales from them rather than from the
            // last shot's size.
            flashSize = flash.main.startSizeMultiplier;
            fireballSize = fireball.main.startSizeMultiplier;
            coneSize = flashCone.main.startSizeMultiplier;
            lightIntensity = flashLight.intensity;
            flashLight.enabled = false;
            lightTimer = 0f;
        }

        public void Play(Transform muzzle, Transform ejector, bool heavy = false)
        {
            float scale = heavy ? heavyScale : 1f;
            ParticleSystem.MainModule flashMain = flash.main;
            flashMain.startSizeMultiplier = flashSize * scale;

            ParticleSystem.MainModule fireballMain = fireball.main;
            fireballMain.startSizeMultiplier = fireballSize * scale;

            ParticleSystem.MainModule coneMain = flashCone.main;
            coneMain.startSizeMultiplier = coneSize * scale;

            flashLight.intensity = lightIntensity * scale;

            Vector3 position = muzzle.position;
            // With an ejector, forward runs from it to the muzzle. Without one, the muzzle's own
            // forward is used.
            Vector3 forward = ejector != null ? (position - ejector.position).normalized : muzzle.forward;

            // The position is used as given, not offset by the systems' shapes.
            ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
            {
                position = position,
                applyShapeToPosition = false,
            };

            // Flash and fireball at the muzzle.
            flash.Emit(emitParams, 1);
            fireball.Emit(emitParams, 1);

            // The bright forward cone races out along the shot, then the
            // smoke drifts forward and up.
            emitParams.velocity = forward * coneSpeed;
            // The velocity stays on emitParams, so each later emit must set its own.
            flashCone.Emit(emitParams, 2);
            emitParams.velocity = forward * 0.6f + Vector3.up * 0.2f;
            smoke.Emit(emitParams, 2);

            // The shell kicks out to the right of the shot.
            if (ejector != null)
            {
                // The cross product points to the right of the shot. If the shot is vertical it is
                // zero, and the shell only goes up.
                Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
                // The position is moved only after the muzzle emits are done.
                emitParams.position = ejector.position;
                emitParams.velocity = (side + Vector3.up * 0.7f +
                                       Random.insideUnitSphere * 0.25f) * shellSpeed;
                shells.Emit(emitParams, 1);
            }

            // A short light at the muzzle.
            flashLight.transform.position = position;
            flashLight.enabled = true;
            lightTimer = lightTime;
        }

        private void Update()
        {
            if (lightTimer <= 0f) return;

            // Unscaled time, so the light still goes out when time is slowed or stopped.
            lightTimer -= Time.unscaledDeltaTime;
            if (lightTimer <= 0f) flashLight.enabled = false;
        }
    }
}
