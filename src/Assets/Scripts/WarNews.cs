/*
 * Post shows an item at once when nothing is up or when it outranks what is shown. Otherwise it
 * keeps one waiting item: an equal or higher post replaces it, and a lower one is dropped. Each
 * shown item lasts seconds, and Tick expires it, promotes the waiting item, and reports once
 * whether anything changed.
 */
namespace ChainmailAndLead
{
  // One line of news at a time. A higher kind of news is never
  // buried by a lower one; the lower one waits its turn.
  public class WarNews
  {
    public enum Kind { None, Slain, Relieved, Broken }

    private readonly float seconds;
    private Kind shown, waiting;
    private int shownId, waitingId;
    private float until;
    private bool changed;

    public Kind Shown    => shown;
    public int ShownId  => shownId;
    public Kind Waiting  => waiting;

    public WarNews(float seconds)
    {
      this.seconds = seconds;
    }

    public void Post(Kind kind, int id, float now)
    {
      // Expiring first stops a stale item from blocking the new post.
      if (shown != Kind.None && now >= until)
        Expire(now);
      if (shown == Kind.None || kind > shown)
      {
        Show(kind, id, now);
        return;
      }
      if (kind >= waiting)
      {
        waiting = kind;
        waitingId = id;
      }
    }

    public bool Tick(float now)
    {
      if (shown != Kind.None && now >= until)
        Expire(now);
      bool changed = this.changed;
      this.changed = false;
      return changed;
    }

    private void Expire(float now)
    {
      shown = Kind.None;
      changed = true;
      if (waiting == Kind.None)
        return;
      Show(waiting, waitingId, now);
    }

    private void Show(Kind kind, int id, float now)
    {
      shown = kind;
      shownId = id;
      until = now + seconds;
      // Showing clears the waiting slot, so an item that jumps ahead also discards whatever was
      // queued.
      waiting = Kind.None;
      changed = true;
    }
  }
}
