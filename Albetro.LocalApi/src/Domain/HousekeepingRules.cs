namespace Albetro.LocalApi.Domain;

/// <summary>
/// The rules behind housekeeping status, kept free of IO and the database.
///
/// <para>The stored value is not the whole answer: an occupied room whose
/// status was last set on an earlier day shows as dirty, so the projection
/// reads through <see cref="Effective"/>.</para>
/// </summary>
public static class HousekeepingRules
{
    /// <summary>
    /// Works out the status to show from the stored one. Maintenance comes first, then a status set
    /// before maintenance ended, then a stale status on an occupied room.
    /// </summary>
    public static HousekeepingStatus Effective(
        HousekeepingStatus stored,
        DateOnly changedOn,
        DateOnly today,
        DateOnly? stayStartedOn,
        DateOnly? doNotDisturbOn,
        bool inMaintenance,
        DateOnly? lastMaintenanceEnd)
    {
        // While the room is in maintenance, the stored status is never shown.
        if (inMaintenance)
        {
            return HousekeepingStatus.Maintenance;
        }

        // A status set before the last maintenance ended needs cleaning again.
        if (lastMaintenanceEnd is { } ended && changedOn < ended)
        {
            return HousekeepingStatus.Dirty;
        }

        // A stay that began before today, with a status written on an earlier
        // day, turns dirty, unless the room is marked do-not-disturb today.
        if (stayStartedOn is { } started &&
            stored != HousekeepingStatus.Dirty &&
            changedOn < today && started < today &&
            doNotDisturbOn != today)
        {
            return HousekeepingStatus.Dirty;
        }

        return stored;
    }

    /// <summary>
    /// Sort order: arrivals today first, then vacant rooms, then occupied ones.
    /// </summary>
    public static int Priority(bool arrivesToday, bool occupied)
    {
        if (arrivesToday)
        {
            return 0;
        }
        // A lower number sorts first.
        return occupied ? 2 : 1;
    }
}
