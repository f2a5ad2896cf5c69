// Stand-in for SIMS .net's entities (SIMS.Entities): only the members SIMS Client uses.
using System;
using System.Collections.Generic;

namespace SIMS.Entities
{
    public class ValueAttribute<T>
    {
        public T Value { get; set; }
    }

    public class CalendarDayCollection : List<CalendarDay> { }

    public class CalendarDay
    {
        public DateTime Date { get; set; }
        public EventInstances Events { get; } = new EventInstances();
    }

    public class EventInstances : List<EventInstance> { }

    public class EventInstance
    {
        public string TypeCode { get; set; }
        public string Description { get; set; }
        public int EventId { get; set; }
    }

    public class CovSuspensionRule
    {
        public int RuleID { get; set; }
        public CovSuspensionRuleType RuleType { get; set; }
        public int ElementID { get; set; }
        public string ElementDescription { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class CovSuspensionRuleType
    {
        public string Code { get; set; }
    }

    public class CovCurrElementRelation
    {
        public int SchemeID { get; set; }
        public int GroupID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
