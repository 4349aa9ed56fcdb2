/*
 * Holds project filter criteria: a name, three deadline or recency flags, three optional date
 * ranges and a list of status strings; DateRangeDto pairs a start date with an end date.
 */
using System;

namespace Obratia.Stanza.SignalR.Dto;

public class DateRangeDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

public class ProjectFiltersDto
{
    public string Name { get; set; }

    public bool OnlyUpcomingDeadline { get; set; }
    public bool OnlyWithDeadline { get; set; }
    public bool LastTenMinutes { get; set; }
    public DateRangeDto CreatedDateRange { get; set; }
    public DateRangeDto UpdatedDateRange { get; set; }
    public DateRangeDto DeadlineDateRange { get; set; }
    public string[] StatusesFilter { get; set; }
}
