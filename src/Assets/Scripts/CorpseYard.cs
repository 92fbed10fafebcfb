using System;
using System.Collections.Generic;

namespace ChainmailAndLead
{
    /// <summary>
    /// The corpses a unit's men leave behind, ordered oldest first, and the cap that keeps a raid from
    /// piling them without limit. Generic over the corpse record, which belongs to the caller, while
    /// the order and the restocking live here.
    /// </summary>
    public class CorpseYard<T> where T : class
    {
        readonly List<T> corpses;          // oldest first
        readonly int most;
        readonly int lying;
        readonly Func<T, object> kindOf;
        readonly Func<T, bool> sinking;
        readonly Action<T> sink;
        readonly Action<T> remove;

        /// <summary>A yard holding at most <paramref name="most"/> corpses, of which at most
        /// <paramref name="lying"/> are left lying before the oldest start to sink.</summary>
        public CorpseYard(int most, int lying, Func<T, object> kindOf, Func<T, bool> sinking,
            Action<T> sink, Action<T> remove)
        {
            this.most = most;
            this.lying = lying;
            this.kindOf = kindOf;
            this.sinking = sinking;
            this.sink = sink;
            this.remove = remove;
            corpses = new List<T>(most);
        }

        /// <summary>How many corpses the yard is counting at this moment.</summary>
        public int Count { get { return corpses.Count; } }

        /// <summary>Read of the corpse this moment, by its place in the count.</summary>
        public T this[int index] { get { return corpses[index]; } }

        /// <summary>Keep this corpse — and keep the yard honest: down to the cap before it, down to the
        /// allowance of corpses left lying once it is counted in.</summary>
        public void Add(T corpse)
        {
            // The cap is made before adding. A null kind lets a corpse of any kind be evicted, and
            // one already sinking goes first.
            if (corpses.Count >= most)
                TakeAt(Oldest(null));      // down to the cap before this one is counted in

            corpses.Add(corpse);
            // Only corpses still lying count here; those already sinking are already leaving.
            int count = 0;
            for (int i = 0; i < corpses.Count; i++)
            {
                if (!sinking(corpses[i])) count++;
            }

            // Only corpses still lying count against the allowance; the oldest of them start to sink.
            for (int i = 0; count > lying && i < corpses.Count; i++)
            {
                if (sinking(corpses[i])) continue;
                sink(corpses[i]);
                count--;
            }
        }

        /// <summary>
        /// Leave the yard's order by identity alone; the corpse itself is not touched.
        /// </summary>
        public bool Remove(T corpse)
        {
            // The remove callback is not called, so whatever the corpse holds is left to the
            // caller.
            return corpses.Remove(corpse);
        }

        /// <summary>Take out the oldest corpse of this kind, if there is one.</summary>
        public bool Take(object kind)
        {
            // Unlike Remove, this passes the corpse to the remove callback.
            int at = Oldest(kind);
            if (at < 0) return false;
            TakeAt(at);
            return true;
        }

        /// <summary>
        /// Corpses of the kind that are already sinking still use up the count. So this makes sure
        /// the oldest count corpses of that kind are sinking, instead of starting count new ones.
        /// </summary>
        public void Sink(object kind, int count)
        {
            for (int i = 0; i < corpses.Count && count > 0; i++)
            {
                // Kinds are matched by reference.
                if (kindOf(corpses[i]) != kind) continue;
                if (!sinking(corpses[i])) sink(corpses[i]);
                count--;
            }
        }

        /// <summary>How many corpses of this kind there are, and how many of those have started to sink.</summary>
        public int CountOf(object kind, out int sinkingCount)
        {
            int count = 0;
            sinkingCount = 0;

            for (int i = 0; i < corpses.Count; i++)
            {
                T corpse = corpses[i];
                if (kindOf(corpse) != kind) continue;

                count++;
                if (sinking(corpse)) sinkingCount++;
            }

            return count;
        }

        /// <summary>The index of this kind's oldest corpse, preferring one already sinking; -1 if none.</summary>
        int Oldest(object kind)
        {
            int oldest = -1;

            for (int i = 0; i < corpses.Count; i++)
            {
                T corpse = corpses[i];
                // A null kind matches every corpse.
                if (kind != null && kindOf(corpse) != kind) continue;

                // The first sinking corpse wins even when an older one is still lying.
                if (sinking(corpse)) return i;

                if (oldest < 0) oldest = i;
            }

            return oldest;
        }

        void TakeAt(int index)
        {
            T corpse = corpses[index];
            // The corpse is out of the list before the callback runs, so the callback sees the
            // yard without it.
            corpses.RemoveAt(index);
            remove(corpse);
        }
    }
}
