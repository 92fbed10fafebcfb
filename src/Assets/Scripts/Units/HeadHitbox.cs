using UnityEngine;

namespace ChainmailAndLead
{
    // Marks a head's collider: a shot on it, or along a cast that reaches it on the same body, is
    // a headshot (PlayerBullets.IsHeadshot).
    public class HeadHitbox : MonoBehaviour
    {
    }
}
