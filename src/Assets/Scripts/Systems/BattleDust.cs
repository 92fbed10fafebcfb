using System.Collections.Generic;
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A puff of dust where the two Lines meet, so the clash reads as something happening rather than
    /// chests overlapping. Each company still in the fight puffs from the middle of its men.
    /// </summary>
    public class BattleDust : MonoBehaviour
    {
        [SerializeField] private PointBattle battle;
        [SerializeField] private ParticleSystem puffs;

        [SerializeField] private float interval = 0.6f;
        [SerializeField] private float lifetime = 4.5f;
        [SerializeField] private float scatter = 4f;
        [SerializeField] private float minSize = 9f;
        [SerializeField] private float maxSize = 14f;
        [SerializeField] private Color color = new Color(0.6f, 0.52f, 0.4f, 0.4f);

        private Vector3[] centre;
        private int[] men;
        private float timer;
        private ParticleSystem.EmitParams emit;

        //Lifetime and colour are the same for every puff, so they are set once.
        private void Awake()
        {
            emit = new ParticleSystem.EmitParams
            {
                startLifetime = lifetime,
                startColor = color,
            };
        }

        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f)
            {
                return;
            }
            // The timer resets before the clash check, so even while the Lines are apart the check
            // runs once per interval, and the first puff comes at most one interval after they
            // meet.
            timer = interval;

            if (!battle.Clashing)
            {
                //Nothing to puff before any men meet.
                return;
            }

            Puff();
        }

        private void Puff()
        {
            int count = battle.VikingUnitCount;
            // The arrays are rebuilt only when the company count changes, so most puffs allocate
            // nothing.
            if (centre == null || centre.Length != count)
            {
                centre = new Vector3[count];
                men = new int[count];
            }
            // Sums from the last puff must be cleared before counting again.
            System.Array.Clear(centre, 0, count);
            System.Array.Clear(men, 0, count);

            IReadOnlyList<Enemy> vikings = battle.InScene;
            for (int i = 0; i < vikings.Count; i++)
            {
                int unit = battle.CompanyOf(i);
                // Men whose company index is at or past the count are skipped rather than indexing
                // past the arrays.
                if (unit >= count)
                {
                    continue;
                }
                centre[unit] += vikings[i].transform.position;
                men[unit]++;
            }

            for (int i = 0; i < count; i++)
            {
                if (men[i] == 0 || battle.VikingUnit(i).Routed)
                {
                    //A company that is out has no Line beside it to puff from.
                    continue;
                }

                Vector2 jitter = Random.insideUnitCircle * scatter;
                // The company's mean position. men is above zero here. For example, three men at x
                // 0, 3 and 6 puff round x 3.
                Vector3 at = centre[i] / men[i];
                // The jitter's y goes onto z, so the scatter lies flat on the ground. The 0.8
                // lifts the puff above it.
                emit.position = new Vector3(at.x + jitter.x, at.y + 0.8f, at.z + jitter.y);
                emit.startSize = Random.Range(minSize, maxSize);
                emit.rotation = Random.value * 360f;
                puffs.Emit(emit, 1);
            }
        }
    }
}
