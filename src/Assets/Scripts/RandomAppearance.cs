using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Keeps one body out of the array and drops the rest before they have
    /// been seen.
    /// </summary>
    [RequireComponent(typeof(SoldierAnimation))]
    [DefaultExecutionOrder(-100)]
    public class RandomAppearance : MonoBehaviour
    {
        [SerializeField] private Animator[] models;

        /// <summary>
        /// The chosen body is handed to the driver rather than taken back off
        /// it.
        /// </summary>
        private void Awake()
        {
            // The upper bound is exclusive. The array needs at least one model or the indexing
            // below throws.
            int selected = Random.Range(0, models.Length);

            for (int i = 0; i < models.Length; i++)
            {
                if (i != selected)
                {
                    // Destroy only takes effect at the end of the frame, so the body is switched
                    // off first to keep it from showing or animating meanwhile.
                    models[i].gameObject.SetActive(false);
                    Destroy(models[i].gameObject);
                }
            }

            GetComponent<SoldierAnimation>().SetAnimator(models[selected]);
        }
    }
}
