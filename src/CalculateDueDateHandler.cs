/*
 * Before saving a not-started task with a positive DurationInWorkHours, sets its DueDate from
 * StartDate plus that duration. When the owner's contact has a calendar, the duration is counted
 * in that calendar's working hours through CalendarUtils.AddWorkHours; without one it is plain
 * clock hours. Tasks with no owner keep their DueDate.
 */
using System;
using Samarasoft.Calendar.BpmOnline;
using Samarasoft.Calendar.Core;
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Terrasoft.Core.DB;

namespace ActivityProcessing
{
	public class CalculateDueDateHandler : ISavingActivityHandler
	{
		public void OnSaving(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var ownerColumnName = entity.Schema.Columns.FindByName("Owner").ColumnValueName;
			var startDateColumnName = entity.Schema.Columns.FindByName("StartDate").ColumnValueName;
			var durationColumnName = entity.Schema.Columns.FindByName("DurationInWorkHours").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			Guid statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
			double duration = entity.GetTypedColumnValue<double>(durationColumnName);
			// Only the NotStarted status recalculates, so once the task moves on its DueDate stays
			// fixed.
			if (typeId == Constants.ActivityType.Task && statusId == Constants.ActivityStatus.NotStarted && duration > 0.0)
			{
				Guid ownerId = entity.GetTypedColumnValue<Guid>(ownerColumnName);
				if (ownerId != Guid.Empty)
				{
					Guid calendarId = GetCalendarId(ownerId, entity.UserConnection);
					DateTime startDate = entity.GetTypedColumnValue<DateTime>(startDateColumnName);
					if (calendarId != Guid.Empty)
					{
						DateTime dueDate = CalculateDueDate(calendarId, startDate, duration, entity.UserConnection);
						entity.SetColumnValue("DueDate", dueDate);
					}
					else
					{
                        // Example: a start of 09:00 with duration 10 gives 19:00 the same day,
                        // ignoring working time.
                        DateTime dueDate=startDate.AddHours(duration);
                        entity.SetColumnValue("DueDate", dueDate);
                    }
				}
			}
		}

		private DateTime CalculateDueDate(Guid calendarId, DateTime startDate, double duration, UserConnection userConnection)
		{
			// The calendar is loaded afresh on every call.
			CalendarStorage calendarStorage = new CalendarStorage(userConnection);
			ICalendar calendar = calendarStorage.Load(calendarId);
			CalendarUtils calendarUtils = new CalendarUtils(calendar);
			return calendarUtils.AddWorkHours(startDate, duration);
		}

		private Guid GetCalendarId(Guid contactId, UserConnection userConnection)
		{
			Select select = new Select(userConnection)
				.From("Contact")
				.Column("CalendarId")
				.Where("Id").IsEqual(Column.Parameter(contactId));

			// The contact row is read with no-lock hints.
			select.SpecifyNoLockHints(true);
			return select.ExecuteScalar<Guid>();
		}
	}
}
