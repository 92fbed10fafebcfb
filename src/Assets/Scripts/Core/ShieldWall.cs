using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Where the shield wall's men stand: ranks deep, files across, behind a
    /// front point and facing forward. Nothing here knows an enemy prefab:
    /// the shape is for whatever is asked to stand in it.
    /// </summary>
    public static class ShieldWall
    {
        /// <summary>Every captain and man of a point's companies: the size of its shape.</summary>
        public static int Count(BattleData.Point point)
        {
            int men = 0;
            foreach (var company in point.companies)
                men += Men(company.troops) + (company.troops.captain != null ? 1 : 0);
            return men;
        }

        /// <summary>
        /// Fills <paramref name="posts"/> with where the shape stands, ranks
        /// from the front: the point's companies side by side in their order,
        /// files a spacing apart. Returns how many posts were filled.
        /// </summary>
        public static int Layout(BattleData.Point point, Vector3 front, Vector3 forward,
            Vector3[] posts, EnemyData[] types, int[] companies, bool[] leaders,
            out float halfWidth)
        {
            // The four arrays must hold at least Count(point) entries, since every captain gets a
            // post, inside the shape or ahead of it.
            var ranks = Mathf.Max(1, point.ranks);
            // Forward turned a quarter to the right, seen from above: (0,0,1) gives (1,0,0).
            var lateral = new Vector3(forward.z, 0f, -forward.x);

            // Every file across the whole row, so the wall is as wide as its
            // companies.
            int files = 0;

            foreach (var company in point.companies)
                files += Files(company, ranks);

            // 10 files at spacing 1.5 give a half width of 7.5.
            halfWidth = 0.5f * files * point.spacing;

            var count = 0;
            var file = 0;

            for (int c = 0; c < point.companies.Length; c++)
            {
                var company = point.companies[c];
                var troops = company.troops;
                var across = Files(company, ranks);
                // A captain with a positive leaderAhead stands ahead, and takes no place in the
                // files.
                var hasCaptain = troops.captain != null && company.leaderAhead <= 0f;
                var total = Men(troops) + (hasCaptain ? 1 : 0);

                // A captain inside the shape stands in the middle of the
                // second rank, or of the front rank when there is only one.
                var order = hasCaptain ? Mathf.Min(
                    total > across ? across + across / 2 : across / 2,
                    total - 1) : -1;

                // A captain outside the shape stands centred on his company's
                // files, ahead of them by his distance.
                if (troops.captain != null && !hasCaptain)
                {
                    var led = Lateral(file + 0.5f * (across - 1), files,
                        point.spacing);

                    Put(count++, front + lateral * led
                        + forward * company.leaderAhead, troops.captain,
                        c, true, posts, types, companies, leaders);
                }

                int group = 0, inGroup = 0;

                for (int place = 0; place < total; place++)
                {
                    var file_ = file + place % across;
                    var lateral_ = Lateral(file_, files, point.spacing);
                    // place / across is the rank, each one a spacing further back.
                    var post = front + lateral * lateral_
                        - forward * (place / across * point.spacing);

                    if (place == order)
                    {
                        Put(count++, post, troops.captain, c, true,
                            posts, types, companies, leaders);
                        continue;
                    }

                    // Spent groups, and groups of zero, are passed over before each man is placed.
                    while (group < troops.groups.Length && inGroup >= troops.groups[group].count)
                    {
                        group++;
                        inGroup = 0;
                    }

                    inGroup++;
                    Put(count++, post, troops.groups[group].enemy, c, false,
                        posts, types, companies, leaders);
                }

                file += across;
            }

            return count;
        }

        /// <summary>How many files a company takes at the given ranks.</summary>
        static int Files(BattleData.Company company, int ranks)
        {
            var men = Men(company.troops);
            var captain = company.troops.captain != null && company.leaderAhead <= 0f ? 1 : 0;
            var total = men + captain;
            // A ceiling division: 10 in all at 3 ranks take 4 files, and an empty company still
            // takes 1.
            return Mathf.Max(1, (total + ranks - 1) / ranks);
        }

        static int Men(CampData troops)
        {
            var count = 0;

            if (troops.groups != null)
            {
                foreach (var group in troops.groups)
                    count += group.count;
            }

            return count;
        }

        /// <summary>The file's place across the row, the row centred on the front point.</summary>
        static float Lateral(float file, int totalFiles, float spacing)
            => (file - 0.5f * (totalFiles - 1)) * spacing;

        static void Put(int i, Vector3 post, EnemyData type, int company, bool leader,
            Vector3[] posts, EnemyData[] types, int[] companies, bool[] leaders)
        {
            posts[i] = post;
            types[i] = type;
            companies[i] = company;
            leaders[i] = leader;
        }
    }
}
