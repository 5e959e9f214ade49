// Part of the stand-in for the EWS managed API: recurrence patterns and the occurrences they give.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data {
  public class DayOfTheWeekCollection : List<DayOfTheWeek> {
    public override string ToString() {
      return String.Join(",", this);
    }
  }

  public abstract class Recurrence {
    // How many periods (days, weeks, months, years) a pattern looks through at most.
    private const int MaxPeriods = 10000;
    private int? numberOfOccurrences;
    private DateTime? endDate;

    public DateTime StartDate { get; set; }
    public bool HasEnd {
      get { return this.numberOfOccurrences.HasValue || this.endDate.HasValue; }
    }
    public int? NumberOfOccurrences {
      get { return this.numberOfOccurrences; }
      // There is no check for values below 1 here, while EWS rejects them with an exception.
      set { this.numberOfOccurrences = value; this.endDate = null; }
    }
    public DateTime? EndDate {
      get { return this.endDate; }
      set { this.endDate = value; this.numberOfOccurrences = null; }
    }
    public void NeverEnds() {
      this.numberOfOccurrences = null;
      this.endDate = null;
    }

    internal Recurrence Copy() {
      return (Recurrence)this.MemberwiseClone();
    }

    // The starts of the occurrences in order, at the given time of day, until the series ends.
    internal IEnumerable<DateTime> Occurrences(TimeSpan timeOfDay) {
      int count = 0;
      foreach (DateTime day in this.Days(this.StartDate.Date)) {
        if (day < this.StartDate.Date) {
          continue;
        }
        if ((this.endDate.HasValue && day > this.endDate.Value.Date) || count >= (this.numberOfOccurrences ?? int.MaxValue)) {
          yield break;
        }
        count++;
        yield return day + timeOfDay;
      }
    }

    // The days of the pattern in order, from the period that holds the first day on; none for a regeneration pattern.
    internal virtual IEnumerable<DateTime> Days(DateTime first) {
      yield break;
    }

    private static DateTime NthWeekday(DateTime firstOfMonth, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex index) {
      DateTime day = firstOfMonth.AddDays(((int)dayOfTheWeek - (int)firstOfMonth.DayOfWeek + 7) % 7);
      if (index != DayOfTheWeekIndex.Last) {
        return day.AddDays(7 * (int)index);
      }
      return day.AddDays(28).Month == firstOfMonth.Month ? day.AddDays(28) : day.AddDays(21);
    }

    private static DateTime DayInMonth(int year, int month, int dayOfMonth) {
      return new DateTime(year, month, Math.Min(dayOfMonth, DateTime.DaysInMonth(year, month)));
    }

    public abstract class IntervalPattern : Recurrence {
      /// <summary>
      /// Any value is accepted here, while EWS throws ArgumentOutOfRangeException for an interval
      /// below 1.
      /// </summary>
      public int Interval { get; set; }
    }

    public sealed class DailyPattern : IntervalPattern {
      public DailyPattern(DateTime startDate, int interval) {
        this.StartDate = startDate;
        this.Interval = interval;
      }
      internal override IEnumerable<DateTime> Days(DateTime first) {
        for (int p = 0; p < MaxPeriods; p++) {
          yield return first.AddDays(p * this.Interval);
        }
      }
    }

    public sealed class WeeklyPattern : IntervalPattern {
      public WeeklyPattern(DateTime startDate, int interval, params DayOfTheWeek[] daysOfTheWeek) {
        this.StartDate = startDate;
        this.Interval = interval;
        this.DaysOfTheWeek.AddRange(daysOfTheWeek);
      }
      public DayOfTheWeekCollection DaysOfTheWeek { get; } = new DayOfTheWeekCollection();
      internal override IEnumerable<DateTime> Days(DateTime first) {
        DateTime sunday = first.AddDays(-(int)first.DayOfWeek);
        for (int p = 0; p < MaxPeriods; p++) {
          for (int d = 0; d < 7; d++) {
            if (this.DaysOfTheWeek.Contains((DayOfTheWeek)d)) {
              yield return sunday.AddDays(7 * p * this.Interval + d);
            }
          }
        }
      }
    }

    public sealed class MonthlyPattern : IntervalPattern {
      public MonthlyPattern(DateTime startDate, int interval, int dayOfMonth) {
        this.StartDate = startDate;
        this.Interval = interval;
        this.DayOfMonth = dayOfMonth;
      }
      /// <summary>
      /// Values outside 1 to 31 are accepted here, while EWS rejects them with
      /// ArgumentOutOfRangeException.
      /// </summary>
      public int DayOfMonth { get; set; }
      internal override IEnumerable<DateTime> Days(DateTime first) {
        for (int p = 0; p < MaxPeriods; p++) {
          DateTime month = new DateTime(first.Year, first.Month, 1).AddMonths(p * this.Interval);
          yield return DayInMonth(month.Year, month.Month, this.DayOfMonth);
        }
      }
    }

    public sealed class RelativeMonthlyPattern : IntervalPattern {
      public RelativeMonthlyPattern(DateTime startDate, int interval, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex) {
        this.StartDate = startDate;
        this.Interval = interval;
        this.DayOfTheWeek = dayOfTheWeek;
        this.DayOfTheWeekIndex = dayOfTheWeekIndex;
      }
      public DayOfTheWeek DayOfTheWeek { get; set; }
      public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
      internal override IEnumerable<DateTime> Days(DateTime first) {
        for (int p = 0; p < MaxPeriods; p++) {
          yield return NthWeekday(new DateTime(first.Year, first.Month, 1).AddMonths(p * this.Interval), this.DayOfTheWeek, this.DayOfTheWeekIndex);
        }
      }
    }

    public sealed class YearlyPattern : Recurrence {
      public YearlyPattern(DateTime startDate, Month month, int dayOfMonth) {
        this.StartDate = startDate;
        this.Month = month;
        this.DayOfMonth = dayOfMonth;
      }
      public Month Month { get; set; }
      public int DayOfMonth { get; set; }
      internal override IEnumerable<DateTime> Days(DateTime first) {
        for (int p = 0; p < MaxPeriods && first.Year + p <= 9999; p++) {
          yield return DayInMonth(first.Year + p, (int)this.Month, this.DayOfMonth);
        }
      }
    }

    public sealed class RelativeYearlyPattern : Recurrence {
      public RelativeYearlyPattern(DateTime startDate, Month month, DayOfTheWeek dayOfTheWeek, DayOfTheWeekIndex dayOfTheWeekIndex) {
        this.StartDate = startDate;
        this.Month = month;
        this.DayOfTheWeek = dayOfTheWeek;
        this.DayOfTheWeekIndex = dayOfTheWeekIndex;
      }
      public Month Month { get; set; }
      public DayOfTheWeek DayOfTheWeek { get; set; }
      public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
      internal override IEnumerable<DateTime> Days(DateTime first) {
        for (int p = 0; p < MaxPeriods && first.Year + p <= 9999; p++) {
          yield return NthWeekday(new DateTime(first.Year + p, (int)this.Month, 1), this.DayOfTheWeek, this.DayOfTheWeekIndex);
        }
      }
    }

    public sealed class DailyRegenerationPattern : IntervalPattern {
    }

    public sealed class WeeklyRegenerationPattern : IntervalPattern {
    }

    public sealed class MonthlyRegenerationPattern : IntervalPattern {
    }

    public sealed class YearlyRegenerationPattern : IntervalPattern {
    }
  }
}
