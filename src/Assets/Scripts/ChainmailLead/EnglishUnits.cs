using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>Regiments across the one line: lateral slots split into even runs, each
    /// with its own BattleUnit and named sergeant.</summary>
    public class EnglishUnits
    {
        readonly BattleUnit[] units;
        readonly Ally[] leaders;
        readonly bool[] named;

        public EnglishUnits(int count, float startMorale)
        {
            units = new BattleUnit[count];
            for (int i = 0; i < count; i++) units[i] = new BattleUnit(startMorale);
            leaders = new Ally[count];
            named = new bool[count];
        }

        public void Reset()
        {
            for (int i = 0; i < units.Length; i++)
            {
                units[i].Reset();
                leaders[i] = null;
                named[i] = false;
            }
        }

        public int Count => units.Length;
        public BattleUnit this[int unit] => units[unit];
        public BattleUnit[] Units => units;
        public Ally Leader(int unit) => leaders[unit];

        public int UnitOf(float lateral)
        {
            // Lateral -1..1 maps to a unit. With 4 units, 0 gives unit 2, and 1 gives 4, clamped
            // to 3.
            return Mathf.Clamp((int)((lateral + 1f) * 0.5f * units.Length), 0, units.Length - 1);
        }

        /// <summary>A man standing in the line: counted against his own unit, and the
        /// first to come up into an empty one is that unit's named sergeant.</summary>
        public void Came(Ally ally)
        {
            // SlotLateral must not change between Came and Fell, or the death is booked against
            // the wrong unit.
            int unit = UnitOf(ally.SlotLateral);
            // named stays set after the sergeant falls, so the unit gets no new sergeant until
            // Reset.
            bool isLeader = !named[unit];
            if (isLeader)
            {
                named[unit] = true;
                leaders[unit] = ally;
            }
            units[unit].Join(isLeader);
        }

        /// <summary>A man of this unit is down. Returns true when he was the unit's named
        /// sergeant; morale, when given, is passed on to the unit.</summary>
        public bool Fell(Ally ally, MoraleData morale = null)
        {
            int unit = UnitOf(ally.SlotLateral);
            // Reference compare: an emptied leader slot holds null and matches no one.
            bool wasLeader = leaders[unit] == ally;
            if (wasLeader) leaders[unit] = null;
            if (morale != null) units[unit].Fell(wasLeader, morale);
            else units[unit].Fell(wasLeader);
            return wasLeader;
        }
    }
}
