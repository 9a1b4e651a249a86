using System;
using System.Text.Json;

namespace Zensaren.Planning;

/// <summary>
/// An exception to the default working-hours rule over a date range. Used to mark
/// holidays, shutdown periods, or unusual working days that need to override the
/// calendar's base weekday pattern.
/// </summary>
/// <param name="From">The first date (inclusive) the exception covers</param>
/// <param name="To">The last date (inclusive) the exception covers</param>
/// <param name="Working">Whether dates in the range count as working hours</param>
/// <param name="Name">A descriptive label for the exception — e.g. "Christmas"</param>
public sealed record CalendarException(DateOnly From, DateOnly To, bool Working, string Name);
