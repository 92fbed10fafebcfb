using UnityEngine;

namespace ChainmailAndLead
{
  /// <summary>
  /// Sides: the camera picks which of the player's shoulders it looks over
  /// when it is short on room, with hysteresis and a hold time so it
  /// does not change its mind at the edge of a threshold.
  ///
  /// Assault: a fixed number of men sent at one target, the rest still in the
  /// company; a man who has not arrived in time can be called back.
  ///
  /// Banners: every fallen banner is stepped on one common clock.
  /// </summary>
  public class ShoulderSideRule
  {
    readonly float swapBelow, returnAbove, clearer, holdTime;
    float heldFor;

    public bool Left { get; private set; }

    public ShoulderSideRule (float swapBelow, float returnAbove, float clearer, float holdTime)
    {
      this.swapBelow = swapBelow;
      this.returnAbove = returnAbove;
      this.clearer = clearer;
      this.holdTime = holdTime;
      // Starting full lets the first Update change sides at once.
      heldFor = holdTime;
    }

    public bool Update (float rightFree, float leftFree, bool aiming, float deltaTime)
    {
      heldFor += deltaTime;
      // While aiming the side is frozen, but the hold clock still runs.
      if (aiming || heldFor < holdTime) return Left;
      // With swapBelow 0.5 and clearer 0.2, right 0.4 and left 0.7 moves to the left shoulder.
      bool wanted = Left
        ? rightFree < returnAbove && (leftFree > swapBelow || rightFree < leftFree + clearer)
        : rightFree <= swapBelow && leftFree >= rightFree + clearer;
      if (wanted != Left)
      {
        Left = wanted;
        heldFor = 0f;
      }
      return Left;
    }
  }

  /// <summary>
  /// A fixed number of slots. Removal swaps the last man in, so order is not kept.
  /// </summary>
  public class Assault<T> where T : class
  {
    readonly T[] men;
    readonly float[] sentAt;
    readonly bool[] arrived;

    public int Count { get; private set; }
    public bool HasRoom { get { return Count < men.Length; } }
    public T this [int index] { get { return men[index]; } }
    /// <summary>
    /// Holds only the latest man recalled, until he falls or Clear runs.
    /// </summary>
    public T Recalled { get; private set; }

    public Assault (int room)
    {
      men = new T[room];
      sentAt = new float[room];
      arrived = new bool[room];
    }

    public bool Has (T man)
    {
      for (int i = 0; i < Count; i++)
        if (men[i] == man) return true;
      return false;
    }

    public bool Send (T man, float now)
    {
      // Refuses a man when the slots are full or he is already in.
      if (!HasRoom || Has(man)) return false;
      men[Count] = man;
      sentAt[Count] = now;
      arrived[Count] = false;
      Count++;
      return true;
    }

    public void Arrive (int index) { arrived[index] = true; }

    public bool Late (int index, float now, float timeout)
    {
      // A man who has arrived is never late; lateness needs strictly more than timeout.
      return !arrived[index] && now - sentAt[index] > timeout;
    }

    public void Recall (int index)
    {
      Recalled = men[index];
      RemoveAt(index);
    }

    public void Fell (T man)
    {
      if (man == Recalled) Recalled = null;
      for (int i = 0; i < Count; i++)
        if (men[i] == man) { RemoveAt(i); return; }
    }

    public void Clear ()
    {
      for (int i = 0; i < Count; i++) men[i] = null;
      Count = 0;
      Recalled = null;
    }

    void RemoveAt (int index)
    {
      Count--;
      men[index] = men[Count];
      sentAt[index] = sentAt[Count];
      arrived[index] = arrived[Count];
      men[Count] = null;
    }
  }

  public class BannerDrop
  {
    readonly Transform[] banners;
    readonly float[] startedAt;
    readonly Quaternion[] startRotation;
    readonly Vector3[] startPosition;
    readonly Vector3[] tiltAxis;
    readonly float seconds, tilt, sink;
    int falling;

    public BannerDrop (int slots, float seconds, float tiltDegrees, float sink)
    {
      banners = new Transform[slots];
      startedAt = new float[slots];
      startRotation = new Quaternion[slots];
      startPosition = new Vector3[slots];
      tiltAxis = new Vector3[slots];
      // The floor keeps Pose from dividing by zero.
      this.seconds = Mathf.Max(0.01f, seconds);
      tilt = tiltDegrees;
      this.sink = sink;
    }

    public int Falling { get { return falling; } }

    /// <summary>Angle in degrees and drop in metres at the given moment,
    /// eased by the square of the elapsed fraction so the fall starts
    /// slowly.</summary>
    public static void Pose (float elapsed, float seconds, float tilt, float sink, out float angle, out float drop)
    {
      // Half way through, t 0.5 gives eased 0.25: tilt 90 is 22.5 degrees and sink 1 is 0.25 m.
      float t = Mathf.Clamp01(elapsed / seconds);
      float eased = t * t;
      angle = tilt * eased;
      drop = sink * eased;
    }

    public void Begin (int slot, GameObject banner, Vector3 sideways, float now)
    {
      var t = banner.transform;
      // Restarting a busy slot does not count it twice.
      if (banners[slot] == null) falling++;
      banners[slot] = t;
      startedAt[slot] = now;
      startRotation[slot] = t.rotation;
      startPosition[slot] = t.position;
      tiltAxis[slot] = Vector3.Cross(Vector3.up, sideways).normalized;
    }

    public void Cancel (int slot)
    {
      if (banners[slot] == null) return;
      banners[slot] = null;
      falling--;
    }

    public void Step (float now)
    {
      // Stops early once no banner is left falling.
      for (int i = 0; i < banners.Length && falling > 0; i++)
      {
        var banner = banners[i];
        if (banner == null) continue;
        float elapsed = now - startedAt[i];
        Pose(elapsed, seconds, tilt, sink, out float angle, out float drop);
        banner.SetPositionAndRotation(
          startPosition[i] + Vector3.down * drop,
          Quaternion.AngleAxis(angle, tiltAxis[i]) * startRotation[i]);
        // The final pose is set before the slot is freed.
        if (elapsed >= seconds) { banners[i] = null; falling--; }
      }
    }
  }
}
