using UnityEngine;
using System.Collections.Generic;

namespace ChainmailAndLead
{
  /// <summary>
  /// The road the English army takes, and what stops it.
  ///
  /// Openings: the way is blocked when any company of the point has a captain
  /// and a leader ahead.
  ///
  /// Assault: a blocker draws at most atBlocker men; the rest keep to ranks.
  /// A man past blockerTimeout seconds who has not reached the blocker is
  /// called back so one lost blocker cannot hold the assault.
  ///
  /// Hand-over: when the blocker falls the whole assault is recalled and
  /// every man is hurried on.
  /// </summary>
  public class BlockedWay
  {
    readonly BattleData data;
    readonly List<Ally> english;
    readonly Assault<Ally> assault;
    bool wayBlocked;
    Enemy blocker;

    public BlockedWay (BattleData data, List<Ally> english)
    {
      this.data = data;
      this.english = english;
      assault = new Assault<Ally>(data.atBlocker);
    }

    public bool Blocked { get { return wayBlocked; } }

    public void Open (BattleData.Point point)
    {
      int blockers = 0;
      // Only whether any company blocks matters, not how many.
      foreach (var company in point.companies)
        if (company.leaderAhead > 0f && company.troops.captain != null) blockers++;
      wayBlocked = blockers > 0;
    }

    public void Came (Enemy leader) { blocker = leader; }

    public void SendAtBlocker ()
    {
      if (blocker == null) return;
      Vector3 mark = blocker.transform.position;
      float reach = blocker.Data.attackRange;
      float now = Time.time;

      // Backwards because Arrive and Recall remove by swapping the last man into slot i, which has
      // then already been checked.
      for (int i = assault.Count - 1; i >= 0; i--)
      {
        var ally = assault[i];
        if ((ally.transform.position - mark).sqrMagnitude <= reach * reach)
          assault.Arrive(i);
        else if (assault.Late(i, now, data.blockerTimeout))
        {
          assault.Recall(i);
          ally.GoAt(null);
        }
      }

      // At most one man is sent per call.
      if (!assault.HasRoom) return;
      Ally nearest = null, recalled = null;
      float nearestSqr = float.PositiveInfinity;
      for (int i = 0; i < english.Count; i++)
      {
        var ally = english[i];
        float sqr = (ally.transform.position - mark).sqrMagnitude;
        if (sqr >= nearestSqr || assault.Has(ally)) continue;
        // The man just recalled is passed over and chosen only when no one else is free.
        if (ally == assault.Recalled) recalled = ally;
        else { nearestSqr = sqr; nearest = ally; }
      }

      if (nearest == null) nearest = recalled;
      if (nearest == null) return;

      assault.Send(nearest, now);
      nearest.GoAt(blocker.Unit);
    }

    public bool Fell (Enemy enemy)
    {
      // Only the blocker's death opens the way; other enemies return false.
      if (enemy != blocker) return false;
      OpenWay();
      return true;
    }

    public void Fell (Ally man) { assault.Fell(man); }

    void OpenWay ()
    {
      wayBlocked = false;
      blocker = null;
      // Orders are cleared before Clear drops the references.
      for (int i = 0; i < assault.Count; i++) assault[i].GoAt(null);
      assault.Clear();
      for (int i = 0; i < english.Count; i++) english[i].Hurry(data.hurryOver, false);
    }
  }
}
