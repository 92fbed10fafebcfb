using UnityEngine;

namespace ChainmailAndLead
{
	// One man's worth of melee identity: the Viking who can be struck (Enemy)
	// and the Saxon who strikes back (Ally). Whether he is still here is
	// answered once, here.
	public class Combatant
	{
		public const int SoldierAttackers = 1;

		public Transform Transform { get; }
		public Health Health { get; }
		public AttackSlots Slots { get; }

		// Whether he is counted in his side at all.
		public bool InFaction { get; set; }

		/// <summary>
		/// Off his side counts as gone even with health left.
		/// </summary>
		public bool IsAlive => InFaction && !Health.IsDead;

		// Soldier blows never take his last point of health.
		public bool OnlyPlayerCanKill { get; set; }

		// Soldier blows do him no harm at all.
		public bool LeftToPlayer { get; set; }

		// Which fight this man is in.
		public Targeting Targeting { get; set; }

		// Counts up each time this man is revived.
		public int Life { get; private set; }

		// Whether this man is one of the village's own; cleared on revive.
		public bool Village { get; set; }

		// True while a soldier's blow is being dealt to him
		// (TakeSoldierBlow).
		public bool TakingSoldierBlow { get; private set; }

		public Combatant(Transform transform, Health health, AttackSlots slots)
		{
			Transform = transform;
			Health = health;
			Slots = slots;
		}

		public void Revive()
		{
			// Slots cleared so attackers from his last life hold no places on him.
			Life++;
			Slots.Clear();
			Village = false;
		}
		public void TakeSoldierBlow(float damage)
		{
			if (LeftToPlayer) return;
			// Example: health 3 and a blow of 10 deals 2. At 1 health or less, the blow does
			// nothing.
			if (OnlyPlayerCanKill) damage = Mathf.Min(damage, Health.Current - 1f);
			if (damage <= 0f) return;
			// Set around TakeDamage so anything reacting to the damage can tell it came from a
			// soldier.
			TakingSoldierBlow = true;
			Health.TakeDamage(damage);
			TakingSoldierBlow = false;
		}
	}
}
