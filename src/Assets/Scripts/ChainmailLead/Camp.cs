using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>A campsite: takes one of its camp tables at Init, brings its men out on
    /// demand, and opens its gates once its captain falls or, with no captain, its last
    /// man is down.</summary>
    public class Camp : MonoBehaviour
    {
        [SerializeField] CampData[] options;
        [SerializeField] GameObject[] gates;
        [SerializeField] float radius = 10f;

        StageDirector director;
        EnemySpawner spawner;
        CampData data;
        EnemyData[] types;
        int[] remaining;   // left to arrive overall
        int[] inScene;     // currently active
        System.Collections.Generic.List<Enemy> members;
        System.Action<Enemy> onMemberDied;

        public string DisplayName => data.displayName;

        /// <summary>The camp's table.</summary>
        public CampData Troops => data;
        public bool IsCleared { get; private set; }
        public int ActiveCount => members.Count;

        /// <summary>A captain's own health, until he dies; the boss bar reads it.</summary>
        public Health CaptainHealth { get; private set; }

        public void Init(StageDirector director, EnemySpawner spawner, float countMultiplier)
        {
            this.director = director;
            this.spawner = spawner;
            // options must hold at least one table; the int overload of Random.Range never returns
            // options.Length.
            data = options[Random.Range(0, options.Length)];
            members = new System.Collections.Generic.List<Enemy>();
            onMemberDied = HandleMemberDied;
            IsCleared = false;
            CaptainHealth = null;

            // A captain takes slot 0 and the groups shift up by one. With a captain and two
            // groups, types has 3 entries and the groups sit at 1 and 2.
            int captains = data.captain != null ? 1 : 0;
            types = new EnemyData[data.groups.Length + captains];
            remaining = new int[types.Length];
            inScene = new int[types.Length];
            if (data.captain != null)
            {
                types[0] = data.captain;
                remaining[0] = 1;
            }
            for (int i = 0; i < data.groups.Length; i++)
            {
                types[i + captains] = data.groups[i].enemy;
                // Rounds up, so a positive count never drops to zero: 5 men at 0.5 gives 3.
                remaining[i + captains] = Mathf.CeilToInt(data.groups[i].count * countMultiplier);
            }
        }

        /// <summary>Brings out men of the camp not yet in the scene, up to the given
        /// budget. Returns how many came out this time.</summary>
        public int Activate(int budget)
        {
            int made = 0;
            for (int type = 0; type < types.Length; type++)
            {
                // remaining only falls on a death, and Deactivate zeroes inScene. So a later
                // Activate brings back only the men still alive, never the dead.
                while (made < budget && inScene[type] < remaining[type])
                {
                    Vector2 spread = Random.insideUnitCircle * radius;
                    Vector3 point = transform.position + new Vector3(spread.x, 0f, spread.y);
                    if (NavMesh.SamplePosition(point, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                        point = hit.position;

                    // Soldiers face a random way; a standing captain faces his camp.
                    Quaternion facing = types[type].moveSpeed > 0f
                        ? Quaternion.Euler(0f, Random.value * 360f, 0f)
                        : Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                    var enemy = spawner.Spawn(types[type], point, facing, onMemberDied);
                    if (types[type] == data.captain)
                    {
                        CaptainHealth = enemy.Health;
                        enemy.OnlyPlayerCanKill = true;
                    }
                    members.Add(enemy);
                    inScene[type]++;
                    made++;
                }
            }
            return made;
        }

        /// <summary>Back to the holding pen: no gate, no clear, just not in the fight.</summary>
        public void Deactivate()
        {
            // Emptying members and zeroing inScene lets the next Activate bring the whole
            // surviving camp out again.
            foreach (var enemy in members) spawner.Release(enemy);
            members.Clear();
            System.Array.Clear(inScene, 0, inScene.Length);
            CaptainHealth = null;
        }

        /// <summary>Whether any man of this camp is within a distance of a point.</summary>
        public bool AnyMemberWithin(Vector3 point, float distance)
        {
            // Compares squared distances to avoid a square root. A man exactly at the distance
            // does not count.
            float limit = distance * distance;
            foreach (var enemy in members)
                if ((enemy.transform.position - point).sqrMagnitude < limit) return true;
            return false;
        }

        void HandleMemberDied(Enemy enemy)
        {
            // enemy.Data must be one of this camp's types, or the lookup gives -1.
            int type = System.Array.IndexOf(types, enemy.Data);
            remaining[type]--;
            inScene[type]--;
            members.Remove(enemy);
            bool wasCaptain = enemy.Data == data.captain;
            if (wasCaptain) CaptainHealth = null;

            // Kills are still reported after the camp is cleared.
            if (enemy.KilledByPlayer) director.NotifyKill();

            // Men who die after the clear must not open the gates or notify the director a second
            // time.
            if (IsCleared) return;

            // && binds before ||. A captain's death clears the camp at once. With no captain, men
            // never brought out still count, so every group must be at zero.
            if (wasCaptain || data.captain == null && TotalRemaining() == 0)
            {
                IsCleared = true;
                foreach (var gate in gates) gate.SetActive(false);
                director.NotifyCampCleared(this);
            }
        }

        int TotalRemaining()
        {
            int total = 0;
            foreach (int left in remaining) total += left;
            return total;
        }
    }
}
