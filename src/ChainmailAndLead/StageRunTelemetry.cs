/*
 * Declares the unit order, telemetry kind and telemetry phase enumerations, each numbered
 * explicitly from zero.
 */
namespace ChainmailAndLead
{
    public enum UnitOrder
    {
        Hold = 0,
        Advance = 1,
        Flank = 2,
        Rally = 3,
        Retreat = 4,
    }

    /// <summary>
    /// Values run without gaps from 0 to 14, and each member's number stays fixed even if members
    /// are reordered; casting any other integer still compiles but matches no named member.
    /// </summary>
    public enum TelemetryKind
    {
        PointOpened = 0,
        Clash = 1,
        FlankHorn = 2,
        VolleyWarn = 3,
        FrontFaltered = 4,
        ReliefMarked = 5,
        ReliefHelped = 6,
        ReliefMissed = 7,
        GroundTaken = 8,
        PointCleared = 9,
        EnglishDied = 10,
        EnglishAllLost = 11,
        Damage = 12,
        PlayerDied = 13,
        StageCleared = 14,
    }

    public enum TelemetryPhase
    {
        Hold = 0,
        Clash = 1,
        Relief = 2,
        AfterRelief = 3,
        Withdraw = 4,
    }
}
