using System.Collections.Generic;
using UnityEngine;

namespace ChainmailAndLead
{
	// Holds a man's model up while his death plays: the model is lifted by
	// the animator's DeathLift curve times how far the fall being played
	// raises it (DeathLiftData), and set back down by Rest.
	public class DeathLift : MonoBehaviour
	{
		Animator animator;
		Transform model;
		Avatar avatar;
		DeathLiftData lifts;
		float restY;
		float metres;
		bool known;

		// The cache outlives a domain reload otherwise.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Forget() => withLift.Clear();

		/// <summary>
		/// Stays off until Begin finds something to lift.
		/// </summary>
		void Awake() => enabled = false;

		public void Hold(Animator animator)
		{
			this.animator = animator;
			model = animator.transform;
			avatar = animator.avatar;
			restY = model.localPosition.y;
			// Warms the cache only once the animator can report its parameters.
			if (animator.isInitialized) HasParameter(animator);
		}

		public void Begin(DeathLiftData lifts)
		{
			this.lifts = lifts;
			// The amount is read once the death has started playing, not now.
			known = false;
			metres = 0f;
			// Runs only with lift data and a float DeathLift parameter.
			enabled = lifts != null && HasParameter(animator);
		}

		// Stops lifting and sets the model back where it rested.
		public void Rest()
		{
			enabled = false;
			Vector3 at = model.localPosition;
			at.y = restY;
			model.localPosition = at;
		}

		void LateUpdate() => Apply();

		public void Apply()
		{
			if (!known)
			{
				int fall = Fall(animator);
				// No fall is playing yet. It tries again next frame with known still false.
				if (fall == 0) return;
				known = true;
				metres = lifts.Of(avatar, fall);
				// This fall raises nothing for this avatar, so it stops at once.
				if (metres == 0f)
				{
					enabled = false;
					return;
				}
			}
			Vector3 at = model.localPosition;
			// Example: restY 0, curve at 0.5, metres 0.4 puts the model at 0.2.
			at.y = restY + animator.GetFloat(ParameterId) * metres;
			model.localPosition = at;
		}

		// The fall state being played or transitioned into, by its hash, or
		// zero when none is.
		static int Fall(Animator animator)
		{
			if (animator.IsInTransition(0))
			{
				int next = animator.GetNextAnimatorStateInfo(0).shortNameHash;
				// During a transition the state being entered decides, so the lift starts with the
				// blend.
				if (DeathPoses.IsFall(next)) return next;
			}
			int now = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
			return DeathPoses.IsFall(now) ? now : 0;
		}

		public static readonly int ParameterId = Animator.StringToHash("DeathLift");

		// Kept per controller, not read off the animator each time.
		static readonly Dictionary<RuntimeAnimatorController, bool> withLift = new Dictionary<RuntimeAnimatorController, bool>(8);

		// The type is asked for as well as the name: only a float
		// parameter counts.
		public static bool HasParameter(Animator animator)
		{
			RuntimeAnimatorController asset = animator.runtimeAnimatorController;
			if (asset == null) return false;
			// Cached per controller: the first animator asked answers for every one sharing it.
			if (withLift.TryGetValue(asset, out bool kept)) return kept;
			kept = false;
			foreach (AnimatorControllerParameter parameter in animator.parameters)
				if (parameter.nameHash == ParameterId &&
					parameter.type == AnimatorControllerParameterType.Float) kept = true;
			withLift.Add(asset, kept);
			return kept;
		}
	}
}
