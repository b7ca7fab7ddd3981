using System;

/// <summary>
/// The daily login calendar: this month's claims and the reward calendars sent by the server.
/// </summary>
[Serializable]
public class CalendarRecords
{
    /// <summary>
    /// Days claimed this month; the next claim takes the reward at this index.
    /// </summary>
    public int NumOfCalendarCollectionThisMonth;
    public int LastCalendarCollectionTimestamp;
    public CalendarData[] CalendarRewards = new CalendarData[0];
}
