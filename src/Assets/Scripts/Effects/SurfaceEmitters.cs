/*
 * Plays the particle part of a surface hit from a SurfaceImpactData. Each count above zero moves
 * the matching shared system to the hit point and emits that many particles there. Chips and
 * sparks come from one system, with sparks set apart only by their colour, size and lifetime.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    // The shared particle sources behind every ground hit: puffs, chips and
    // sparks, and drops, each moved to the hit and emitted once per burst.
    public class SurfaceEmitters : MonoBehaviour
    {
        private const float sparkSize = 0.03f;
        private const float sparkLifetime = 0.2f;
        private static readonly Color sparkColor = new Color(1.0f, 0.82f, 0.4f, 1.0f);

        [SerializeField] private ParticleSystem puffs;
        [SerializeField] private ParticleSystem chips;

        // Drops thrown off the surface, in the emitter's own colour.
        [SerializeField] private ParticleSystem drops;

        public void Burst(SurfaceImpactData data, Vector3 point, Vector3 normal)
        {
            // This points each system's forward axis along the surface normal.
            Quaternion rotation = Quaternion.LookRotation(normal);

            if (data.puffCount > 0)
            {
                puffs.transform.SetPositionAndRotation(point, rotation);

                // Only the start colour is set, so every other property comes from the system's
                // own settings.
                ParticleSystem.EmitParams puff = new ParticleSystem.EmitParams
                {
                    startColor = data.puffColor
                };
                puffs.Emit(puff, data.puffCount);
            }

            if (data.chipCount > 0 || data.sparkCount > 0)
            {
                // The chips system is moved once for both chips and sparks, and only when one of
                // them is due.
                chips.transform.SetPositionAndRotation(point, rotation);

                if (data.chipCount > 0)
                {
                    ParticleSystem.EmitParams chip = new ParticleSystem.EmitParams
                    {
                        startColor = data.chipColor
                    };
                    chips.Emit(chip, data.chipCount);
                }

                if (data.sparkCount > 0)
                {
                    // Sparks override colour, size and lifetime so the chips system gives short,
                    // small sparks: 0.2 seconds at a size of 0.03.
                    ParticleSystem.EmitParams spark = new ParticleSystem.EmitParams
                    {
                        startColor = sparkColor,
                        startSize = sparkSize,
                        startLifetime = sparkLifetime
                    };
                    chips.Emit(spark, data.sparkCount);
                }
            }

            if (data.dropCount > 0)
            {
                drops.transform.SetPositionAndRotation(point, rotation);
                drops.Emit(data.dropCount);
            }
        }
    }
}
