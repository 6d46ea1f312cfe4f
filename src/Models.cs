/*
 * Plain data classes whose public settable properties and parameterless constructors let the
 * System.Text.Json serializer fill them and let WPF bind to them. Dashboard is the root: it holds
 * arrays of the other types plus scalar totals. Only Balance computes anything, through its Amount
 * property. Strings start empty and arrays start empty rather than null, so a freshly built object
 * binds without null checks unless a caller assigns null.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Stayover;

/// <summary>
/// One in-house stay.
/// </summary>
public sealed class Stay
{
    public string Id { get; set; } = "";
    public string Room { get; set; } = "";
    public string Company { get; set; } = "";
    public string Tier { get; set; } = "";
    public string Arrival { get; set; } = "";
    public string Departure { get; set; } = "";
    public int Nights { get; set; }
    public string[] Days { get; set; } = [];
    public string Note { get; set; } = "";
    public int Revision { get; set; }
}

/// <summary>
/// One guest account balance. Money stays integer cents; formatting happens
/// in <see cref="Amount"/>.
/// </summary>
public sealed class Balance
{
    public string Id { get; set; } = "";
    public string Room { get; set; } = "";
    public string Company { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Null means no amount is known, and Amount then shows the BalanceState text instead; for
    /// example, 123456 cents becomes 1234.56m and formats as $1,234.56.
    /// </summary>
    public long? Cents { get; set; }
    public string BalanceState { get; set; } = "";
    public int EntryCount { get; set; }
    /// <summary>USD with cents, or <see cref="BalanceState"/> when no amount is known.</summary>
    /// <remarks>
    /// Amount always formats with the en-US culture, so the dollar sign and separators do not
    /// change with the machine's regional settings.
    /// </remarks>
    public string Amount => Cents is { } c
        ? (c / 100m).ToString("C2", CultureInfo.GetCultureInfo("en-US"))
        : BalanceState;
}

public sealed class Counts
{
    public int Total { get; set; }
    public int Members { get; set; }
    /// <summary>
    /// Maps a tier string to its count; nothing here makes these counts add up to Total or Members.
    /// </summary>
    public Dictionary<string, int> Tiers { get; set; } = [];
}

public sealed class CompanyCount
{
    public string Name { get; set; } = "";
    public int Rooms { get; set; }
}

public sealed class RoomType
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public int Available { get; set; }
    public int Sold { get; set; }
    public int Inventory { get; set; }
    public int OutOfOrder { get; set; }
}

/// <summary>One source report — kind, business date, receipt.</summary>
public sealed class Source
{
    public string Kind { get; set; } = "";
    public string ReportDate { get; set; } = "";
    public string ReceivedAt { get; set; } = "";
    public string Filename { get; set; } = "";
    /// <summary>
    /// Stored as given; nothing here compares ReportDate or ReceivedAt to decide it.
    /// </summary>
    public bool Stale { get; set; }
}

/// <summary>One import outcome.</summary>
public sealed class ImportLog
{
    public string Filename { get; set; } = "";
    public string Result { get; set; } = "";
    public string Received { get; set; } = "";
}

public sealed class StayChange
{
    public string Kind { get; set; } = "";
    public string Room { get; set; } = "";
    public string At { get; set; } = "";
}

/// <summary>The view-model the dashboard binds.</summary>
public sealed class Dashboard
{
    public string Today { get; set; } = "";
    public string Weekday { get; set; } = "";
    public int PendingDepartures { get; set; }
    public Stay[] Stays { get; set; } = [];
    public Balance[] Balances { get; set; } = [];
    /// <summary>
    /// A separate cents total that is not summed from Balances, so it can differ from their sum.
    /// </summary>
    public long ReportedBalanceCents { get; set; }
    public Counts Arrivals { get; set; } = new();
    public Counts InHouse { get; set; } = new();
    public CompanyCount[] Companies { get; set; } = [];
    public int LongTermArrivals { get; set; }
    public RoomType[] Availability { get; set; } = [];
    /// <summary>
    /// These totals are stored values; nothing here derives them from the Availability rows.
    /// </summary>
    public int Available { get; set; }
    public int Sold { get; set; }
    public int OutOfOrder { get; set; }
    public Source[] Sources { get; set; } = [];
    public string[] MissingSources { get; set; } = [];
    public string[] Completed { get; set; } = [];
    public ImportLog[] Imports { get; set; } = [];
    public StayChange[] Changes { get; set; } = [];
}
