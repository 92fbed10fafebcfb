using UnityEngine;

namespace ChainmailAndLead
{
	// The collider standing in for a soldier's body to an arrow.
	public class BulletBlocker : MonoBehaviour
	{
		// Shown and hidden together with the collider (SetWhole).
		[SerializeField] GameObject model;

		// The soldier this is fastened to.
		public Enemy Owner { get; private set; }

		Collider box;

		// Fastens this to its soldier and finds the collider.
		public void Carry(Enemy owner)
		{
			Owner = owner;
			// Carry must run before SetWhole, which uses box.
			box = GetComponent<Collider>();
		}

		// Turns the collider, and the model with it, on or off.
		public void SetWhole(bool whole)
		{
			box.enabled = whole;
			// The model is optional. Without one, only the collider changes.
			if (model != null) model.SetActive(whole);
		}
	}
}
