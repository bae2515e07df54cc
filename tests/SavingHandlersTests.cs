/*
 * Exercises the activity saving handlers one at a time, each on its own handler instance, by
 * changing an activity's columns and calling OnSaving directly. Each test then checks the
 * activity's columns, the Reminding rows stored for it, or the parent's stored values. The Host
 * helpers create and read the test data through the shared connection.
 */
using System;
using Terrasoft.Core;
using Xunit;
using Status = ActivityProcessing.Constants.ActivityStatus;

namespace ActivityProcessing.Tests
{
	/// <summary>
	/// The handlers that ActivityHandler.OnSaving runs on an activity before it is stored.
	/// </summary>
	public class SavingHandlersTests
	{
		/// <summary>
		/// xUnit builds a new instance of this class for every test, so each test gets its own
		/// connection from Host.Connect.
		/// </summary>
		private readonly UserConnection _userConnection = Host.Connect();

		[Fact]
		public void FillCompletionDateStampsOnCompletionKeepsItOnResaveAndClearsOnReopen()
		{
			// The steps run in order on one task: completing it, saving and re-running, then
			// reopening it.
			var handler = new FillCompletionDateHandler();
			var task = Host.Task(_userConnection, ("StatusId", Status.NotStarted));

			task.SetColumnValue("StatusId", Status.Completed);
			handler.OnSaving(task);
			// The stamp is checked against a one-minute window ending now, not against an exact
			// value.
			Assert.InRange(task.GetTypedColumnValue<DateTime>("CompletionTime"), DateTime.Now.AddMinutes(-1), DateTime.Now);

			var completedAt = new DateTime(2026, 12, 1, 12, 0, 0);
			task.SetColumnValue("CompletionTime", completedAt);
			// The save makes Completed the task's starting status, so the next OnSaving sees no
			// change to Completed and must keep the hand-set time.
			task.Save(false, true);
			handler.OnSaving(task);
			Assert.Equal(completedAt, task.GetTypedColumnValue<DateTime>("CompletionTime"));

			task.SetColumnValue("StatusId", Status.InWork);
			handler.OnSaving(task);
			Assert.Null(task.GetTypedColumnValue<object>("CompletionTime"));
		}

		[Fact]
		public void CalculateDueDateCountsWorkHoursInTheOwnersCalendarElseClockHours()
		{
			var calendarId = Guid.NewGuid();
			// Builds a Monday-to-Friday 9:00–18:00 calendar, one CalendarInterval row per weekday.
			for (var day = DayOfWeek.Monday; day <= DayOfWeek.Friday; day++)
			{
				Host.Insert(_userConnection, "CalendarInterval", ("CalendarId", calendarId), ("DayOfWeek", day),
					("From", TimeSpan.FromHours(9)), ("To", TimeSpan.FromHours(18)));
			}
			Guid ownerWithCalendar = Guid.NewGuid(), ownerWithoutCalendar = Guid.NewGuid();
			Host.Insert(_userConnection, "Contact", ("Id", ownerWithCalendar), ("CalendarId", calendarId));
			// This contact has no CalendarId, so the handler has no calendar to count in.
			Host.Insert(_userConnection, "Contact", ("Id", ownerWithoutCalendar));
			var fridayEvening = new DateTime(2026, 12, 11, 17, 0, 0);
			var handler = new CalculateDueDateHandler();
			// NewTask, unlike Task, is used here, so the case that gets a computed DueDate is a
			// new task that has not started.
			var task = Host.NewTask(_userConnection, ("StatusId", Status.NotStarted), ("OwnerId", ownerWithCalendar),
				("StartDate", fridayEvening), ("DurationInWorkHours", 8.0));

			handler.OnSaving(task);
			// Worked example: one work hour remains on Friday (17:00–18:00), the weekend has no
			// intervals, and the remaining 7 hours run from Monday 9:00 to Monday 16:00.
			Assert.Equal(new DateTime(2026, 12, 14, 16, 0, 0), task.GetTypedColumnValue<DateTime>("DueDate"));

			task.SetColumnValue("OwnerId", ownerWithoutCalendar);
			handler.OnSaving(task);
			// Without a calendar, the 8 hours are added as clock hours: Friday 17:00 + 8h =
			// Saturday 01:00.
			Assert.Equal(new DateTime(2026, 12, 12, 1, 0, 0), task.GetTypedColumnValue<DateTime>("DueDate"));

			task.SetColumnValue("OwnerId", ownerWithCalendar);
			task.SetColumnValue("StatusId", Status.InWork);
			handler.OnSaving(task);
			// Once the status is InWork, the DueDate is expected to stay at the previous value,
			// even though the owner has a calendar again.
			Assert.Equal(new DateTime(2026, 12, 12, 1, 0, 0), task.GetTypedColumnValue<DateTime>("DueDate"));
		}

		[Fact]
		public void DeleteControlRemindingDropsOnlyTheTasksRemindingTypeOnEnteringAndLeavingControl()
		{
			var handler = new DeleteControlRemindingHandler(new RemindingUtils(_userConnection));
			var task = Host.Task(_userConnection, ("StatusId", Status.InWork), ("ControllerId", Guid.NewGuid()));
			var otherActivityId = Guid.NewGuid();
			AddReminding(task.PrimaryColumnValue, RemindingUtils.RemindingNotificationTypeId);
			AddReminding(task.PrimaryColumnValue, Guid.NewGuid());
			// Three rows: this task with the control type, this task with another type, and
			// another activity with the control type; only the first should go.
			AddReminding(otherActivityId, RemindingUtils.RemindingNotificationTypeId);

			task.SetColumnValue("StatusId", Status.Control);
			handler.OnSaving(task);
			Assert.Single(Host.Remindings(_userConnection, task.PrimaryColumnValue));
			// The other activity's row must survive, so the delete is limited to this task's own
			// id.
			Assert.Single(Host.Remindings(_userConnection, otherActivityId));

			// The save makes Control the starting status, so setting InWork below tests the move
			// out of Control.
			task.Save(false, true);
			AddReminding(task.PrimaryColumnValue, RemindingUtils.RemindingNotificationTypeId);
			task.SetColumnValue("StatusId", Status.InWork);
			handler.OnSaving(task);
			Assert.Single(Host.Remindings(_userConnection, task.PrimaryColumnValue));
		}

		[Fact]
		public void NeedControlRemindsTheControllerTenMinutesBeforeStartOrAtAPassedStart()
		{
			var handler = new NeedControlSavedActivityHandler(_userConnection, new RemindingUtils(_userConnection));
			var controllerId = Guid.NewGuid();
			// The start is an hour away, so a reminder ten minutes before it still lies in the
			// future.
			var start = DateTime.Now.AddHours(1);
			var task = Host.Task(_userConnection, ("StatusId", Status.InWork), ("ControllerId", controllerId),
				("Title", "Отчёт"), ("StartDate", start));

			task.SetColumnValue("StatusId", Status.Control);
			handler.OnSaving(task);

			var reminding = Assert.Single(Host.Remindings(_userConnection, task.PrimaryColumnValue));
			Assert.Equal("Задача «Отчёт» ожидает контроля", reminding.GetTypedColumnValue<string>("SubjectCaption"));
			Assert.Equal("Задача «Отчёт» ожидает контроля", reminding.GetTypedColumnValue<string>("Description"));
			Assert.Equal(controllerId, reminding.GetTypedColumnValue<Guid>("ContactId"));
			Assert.Equal(_userConnection.CurrentUser.ContactId, reminding.GetTypedColumnValue<Guid>("AuthorId"));
			// The hash joins a fixed prefix, the activity id, an underscore and the controller id,
			// so it is tied to one activity and one controller.
			Assert.Equal("NeedControlActivity" + task.PrimaryColumnValue + "_" + controllerId, reminding.GetTypedColumnValue<string>("Hash"));
			Assert.Equal(start.AddMinutes(-10), reminding.GetTypedColumnValue<DateTime>("RemindTime"));

			var soonStart = DateTime.Now.AddMinutes(5);
			// The start is five minutes away, so start minus ten minutes is already past; the
			// reminder is then expected at the start itself.
			var startingTask = Host.Task(_userConnection, ("StatusId", Status.NotStarted), ("ControllerId", controllerId), ("StartDate", soonStart));
			startingTask.SetColumnValue("StatusId", Status.Control);
			handler.OnSaving(startingTask);
			Assert.Equal(soonStart, Assert.Single(Host.Remindings(_userConnection, startingTask.PrimaryColumnValue)).GetTypedColumnValue<DateTime>("RemindTime"));

			// This task has no ControllerId, so no one is reminded and no row is written.
			var uncontrolled = Host.Task(_userConnection, ("StatusId", Status.InWork));
			uncontrolled.SetColumnValue("StatusId", Status.Control);
			handler.OnSaving(uncontrolled);
			Assert.Empty(Host.Remindings(_userConnection, uncontrolled.PrimaryColumnValue));
		}

		[Fact]
		public void ReturnToWorkRemindsTheOwnerWithTheControllersNameOnlyOnControlToInWork()
		{
			var handler = new ReturnToWorkActivityHandler(_userConnection, new RemindingUtils(_userConnection));
			Guid controllerId = Guid.NewGuid(), ownerId = Guid.NewGuid();
			// A Contact row is needed because the description is built from the controller's Name.
			Host.Insert(_userConnection, "Contact", ("Id", controllerId), ("Name", "Иван Петров"));
			var task = Host.Task(_userConnection, ("StatusId", Status.Control), ("ControllerId", controllerId),
				("OwnerId", ownerId), ("Title", "Отчёт"), ("StartDate", DateTime.Now));

			task.SetColumnValue("StatusId", Status.InWork);
			handler.OnSaving(task);

			var reminding = Assert.Single(Host.Remindings(_userConnection, task.PrimaryColumnValue));
			Assert.Equal(ownerId, reminding.GetTypedColumnValue<Guid>("ContactId"));
			Assert.Equal("Задача «Отчёт» возвращена в работу контролёром Иван Петров", reminding.GetTypedColumnValue<string>("Description"));

			// Going from Control to NotStarted must not remind anyone; only Control to InWork
			// does.
			var toNotStarted = Host.Task(_userConnection, ("StatusId", Status.Control), ("ControllerId", controllerId), ("OwnerId", ownerId));
			toNotStarted.SetColumnValue("StatusId", Status.NotStarted);
			handler.OnSaving(toNotStarted);
			Assert.Empty(Host.Remindings(_userConnection, toNotStarted.PrimaryColumnValue));
		}

		[Fact]
		public void ReopenParentMovesACompletedParentBackToWorkWithoutResult()
		{
			var handler = new ReopenParentSavingActivityHandler(_userConnection);
			var parent = Host.Task(_userConnection, ("StatusId", Status.Completed), ("ResultId", Constants.ActivityResult.Completed));
			var child = Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", parent.PrimaryColumnValue));

			child.SetColumnValue("StatusId", Status.InWork);
			handler.OnSaving(child);

			// The parent's values are read back from storage, so the handler must write them
			// itself and not only change an in-memory copy.
			Assert.Equal(Status.InWork, Host.Stored<Guid>(_userConnection, parent, "StatusId"));
			Assert.Equal(Guid.Empty, Host.Stored<Guid>(_userConnection, parent, "ResultId"));

			// This task has no ParentId, and the handler is expected to finish without throwing.
			var orphan = Host.Task(_userConnection, ("StatusId", Status.Completed));
			orphan.SetColumnValue("StatusId", Status.InWork);
			Assert.Null(Record.Exception(() => handler.OnSaving(orphan)));
		}

		/// <summary>
		/// Inserts a bare Reminding row with a fresh Id, so each call adds a row and never replaces
		/// an existing one.
		/// </summary>
		private void AddReminding(Guid activityId, Guid notificationTypeId)
		{
			Host.Insert(_userConnection, "Reminding", ("Id", Guid.NewGuid()), ("SubjectId", activityId), ("NotificationTypeId", notificationTypeId));
		}
	}
}
