namespace ChainmailAndLead
{
  /// <summary>
  /// When a band's boss bar shows: while the remainder is pointed, while the
  /// squared distance is within near metres, or while the last hurt is no
  /// older than hurtSeconds.
  /// </summary>
  public static class BossBarRule
  {
    public static bool Show (bool remainderPointed, float sqrDistance, float secondsSinceHurt, float near, float hurtSeconds)
    {
      // Distance is compared squared: near 10 shows the bar up to sqrDistance 100.
      return remainderPointed
        || sqrDistance <= near * near
        || secondsSinceHurt <= hurtSeconds;
    }
  }
}
