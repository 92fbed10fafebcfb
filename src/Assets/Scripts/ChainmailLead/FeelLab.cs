using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>Sandbox behaviour for the feel-test scene: keeps a small wall of one
    /// enemy type directly ahead for target feel tests. The wall is pre-pooled at Start
    /// so replacements come up without fresh instances.</summary>
    public class FeelLab : MonoBehaviour
    {
        [SerializeField] StageDirector director;
        [SerializeField] EnemyData enemy;
        [SerializeField] int count = 1;
        [SerializeField] float spacing = 1.5f;
        [SerializeField] float respawnDelay = 1.5f;

        EnemySpawner spawner;
        System.Action<Enemy> onDied;
        int alive;
        Enemy[] wall;
        float nextSpawnAt;

        void Start()
        {
            spawner = director.Spawner;
            onDied = HandleDied;
            wall = new Enemy[count];
            // This spot serves only to pre-pool the instances.
            Vector3 spot = Ground(transform.position);

            // Headroom for replacements that arrive before an old body has sunk away.
            spawner.Reserve(enemy.prefab, count + 4);

            for (int i = 0; i < count; i++)
                spawner.Add(enemy.prefab, spot);
        }

        void Update()
        {
            // The delay runs from the latest death, not from each death on its own.
            if (alive >= count || Time.time < nextSpawnAt) return;
            if (!spawner.CanComeUp(enemy)) return;

            // The first empty slot. With count 3 and spacing 1.5, slots 0 to 2 stand at -1.5, 0
            // and 1.5 m across.
            int slot = System.Array.IndexOf(wall, null);
            Vector3 side = transform.right * ((slot - (count - 1) * 0.5f) * spacing);
            var spawned = spawner.Spawn(enemy, Ground(transform.position + side),
                Quaternion.LookRotation(-transform.forward), onDied);
            // A failed spawn leaves the slot null, so it is tried again next frame.
            if (spawned != null) alive++;
            wall[slot] = spawned;
        }

        void HandleDied(Enemy dead)
        {
            alive--;
            // dead must be one of the wall's men, or the index is -1.
            wall[System.Array.IndexOf(wall, dead)] = null;
            nextSpawnAt = Time.time + respawnDelay;
        }

        static Vector3 Ground(Vector3 position)
        {
            if (!NavMesh.SamplePosition(position, out var hit, 4f, NavMesh.AllAreas))
                return position;
            return hit.position;
        }
    }
}
