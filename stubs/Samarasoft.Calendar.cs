// Replacement for the work-calendar library (Samarasoft.Calendar.*): a calendar's working
// intervals read from the host store's table CalendarInterval (CalendarId, DayOfWeek as
// System.DayOfWeek, From and To as times of day), and work hours added by walking them.
using System;
using System.Collections.Generic;
using System.Linq;
using Samarasoft.Calendar.Core;
using Terrasoft.Core;

namespace Samarasoft.Calendar.Core
{
	/// <summary>
	/// A work calendar: the working intervals of each weekday.
	/// </summary>
	public interface ICalendar
	{
		IList<(DayOfWeek Day, TimeSpan From, TimeSpan To)> WorkingIntervals { get; }
	}

	/// <summary>
	/// Counts time on a calendar.
	/// </summary>
	public class CalendarUtils
	{
		private readonly ICalendar _calendar;

		public CalendarUtils(ICalendar calendar)
		{
			_calendar = calendar;
		}

		/// <summary>
		/// The moment the given work hours after start end, counting only time inside working
		/// intervals.
		/// </summary>
		public DateTime AddWorkHours(DateTime start, double hours)
		{
			if (_calendar.WorkingIntervals.Count == 0)
			{
				throw new InvalidOperationException("The calendar has no working intervals.");
			}
			var left = TimeSpan.FromHours(hours);
			for (var day = start.Date; ; day = day.AddDays(1))
			{
				foreach (var interval in _calendar.WorkingIntervals.Where(interval => interval.Day == day.DayOfWeek).OrderBy(interval => interval.From))
				{
					var from = day + interval.From > start ? day + interval.From : start;
					var length = day + interval.To - from;
					if (length <= TimeSpan.Zero)
					{
						continue;
					}
					if (left <= length)
					{
						return from + left;
					}
					left -= length;
				}
			}
		}
	}
}

namespace Samarasoft.Calendar.BpmOnline
{
	/// <summary>
	/// Loads calendars from the host's store.
	/// </summary>
	public class CalendarStorage
	{
		private readonly UserConnection _userConnection;

		public CalendarStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public ICalendar Load(Guid calendarId)
		{
			var intervals = _userConnection.AppConnection.Table("CalendarInterval")
				.Where(row => Equals(row["CalendarId"], calendarId))
				.Select(row => ((DayOfWeek)row["DayOfWeek"], (TimeSpan)row["From"], (TimeSpan)row["To"]))
				.ToList();
			return new WorkCalendar(intervals);
		}

		/// <summary>
		/// A calendar as loaded.
		/// </summary>
		private class WorkCalendar : ICalendar
		{
			public WorkCalendar(IList<(DayOfWeek Day, TimeSpan From, TimeSpan To)> workingIntervals)
			{
				WorkingIntervals = workingIntervals;
			}

			public IList<(DayOfWeek Day, TimeSpan From, TimeSpan To)> WorkingIntervals { get; }
		}
	}
}
