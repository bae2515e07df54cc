/*
 * Calls each handler directly on records in a fresh in-memory store and reads the results back
 * through Host queries. Tasks are stored before OnSaved is called, in the order the host uses.
 * OnInserting is given an unsaved task, and its result is read from the entity itself. Each test
 * also checks cases that must change nothing: another activity type, status or category, a missing
 * link, a missing flag or a parent the user may not read.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Xunit;
using Result = ActivityProcessing.Constants.ActivityResult;
using Status = ActivityProcessing.Constants.ActivityStatus;

namespace ActivityProcessing.Tests
{
	/// <summary>
	/// The handlers that ActivityHandler.OnSaved runs after an activity is stored, and the one
	/// OnInserting runs before a new one is inserted.
	/// </summary>
	public class SavedHandlersTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own connection and with
		/// it a new empty store.
		/// </summary>
		private readonly UserConnection _userConnection = Host.Connect();

		[Fact]
		public void AddRightsGrantsTheOwnerGroupAndTheControllersUserReadAndEdit()
		{
			var handler = new AddRigthsHandler(_userConnection);
			Guid ownerGroupId = Guid.NewGuid(), controllerId = Guid.NewGuid(), controllerUserId = Guid.NewGuid();
			// The controller is a contact; this SysAdminUnit row maps it to the user the rights
			// are expected for.
			Host.Insert(_userConnection, "SysAdminUnit", ("Id", controllerUserId), ("ContactId", controllerId));
			var task = Host.Task(_userConnection, ("OwnerGroupId", ownerGroupId), ("ControllerId", controllerId));

			handler.OnSaved(task);

			// Each of the two units must get exactly one row per operation at level AllowAndGrant,
			// so a duplicate grant fails the count of 1.
			foreach (var adminUnitId in new[] { ownerGroupId, controllerUserId })
			{
				foreach (var operation in new[] { EntitySchemaRecordRightOperation.Read, EntitySchemaRecordRightOperation.Edit })
				{
					Assert.Equal(1, Host.Count(_userConnection, "SysActivityRight", ("RecordId", task.PrimaryColumnValue),
						("SysAdminUnitId", adminUnitId), ("Operation", operation), ("RightLevel", EntitySchemaRecordRightLevel.AllowAndGrant)));
				}
			}

			// The controller contact has no SysAdminUnit row and there is no owner group, so no
			// rights rows are expected.
			var userlessControlled = Host.Task(_userConnection, ("ControllerId", Guid.NewGuid()));
			handler.OnSaved(userlessControlled);
			Assert.Equal(0, Host.Count(_userConnection, "SysActivityRight", ("RecordId", userlessControlled.PrimaryColumnValue)));

			// Same owner group and controller as the first task, but the type is Call, and a call
			// must get no rights rows.
			var call = Host.Task(_userConnection, ("TypeId", Constants.ActivityType.Call), ("OwnerGroupId", ownerGroupId), ("ControllerId", controllerId));
			handler.OnSaved(call);
			Assert.Equal(0, Host.Count(_userConnection, "SysActivityRight", ("RecordId", call.PrimaryColumnValue)));
		}

		[Fact]
		public void CloseParentClosesOrControlsTheFlaggedParentOnlyWhenAllChildrenAreCompleted()
		{
			var handler = new CloseParentSavedActivityHandler(_userConnection);
			// Flagged parent with three children: two completed and one still in work.
			var parent = Host.Task(_userConnection, ("StatusId", Status.InWork), ("CloseOnChildClose", true));
			Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", parent.PrimaryColumnValue));
			var second = Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", parent.PrimaryColumnValue));
			var last = Host.Task(_userConnection, ("StatusId", Status.InWork), ("ParentId", parent.PrimaryColumnValue));

			// One child is still in work, so saving a completed sibling must leave the parent in
			// work.
			handler.OnSaved(second);
			Assert.Equal(Status.InWork, Host.Stored<Guid>(_userConnection, parent, "StatusId"));

			// The child is stored before OnSaved, as the host does, so the stored rows show every
			// child completed.
			last.SetColumnValue("StatusId", Status.Completed);
			last.Save(false, true);
			handler.OnSaved(last);
			Assert.Equal(Status.Completed, Host.Stored<Guid>(_userConnection, parent, "StatusId"));
			Assert.Equal(Result.Completed, Host.Stored<Guid>(_userConnection, parent, "ResultId"));

			// A parent with a controller goes to Control rather than Completed.
			var controlledParent = Host.Task(_userConnection, ("StatusId", Status.InWork), ("CloseOnChildClose", true), ("ControllerId", Guid.NewGuid()));
			var controlledChild = Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", controlledParent.PrimaryColumnValue));
			handler.OnSaved(controlledChild);
			Assert.Equal(Status.Control, Host.Stored<Guid>(_userConnection, controlledParent, "StatusId"));

			// Saving the completed child again once the parent is approved leaves the parent completed.
			controlledParent.SetColumnValue("StatusId", Status.Completed);
			controlledParent.Save(false, true);
			handler.OnSaved(controlledChild);
			Assert.Equal(Status.Completed, Host.Stored<Guid>(_userConnection, controlledParent, "StatusId"));

			// A parent the user may not read is left alone.
			var unreadableParent = Host.Task(_userConnection, ("StatusId", Status.InWork), ("CloseOnChildClose", true));
			_userConnection.DBSecurityEngine.SetEntitySchemaRecordRightLevel(Guid.NewGuid(), "Activity", unreadableParent.PrimaryColumnValue,
				EntitySchemaRecordRightOperation.Read, EntitySchemaRecordRightLevel.AllowAndGrant, false);
			handler.OnSaved(Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", unreadableParent.PrimaryColumnValue)));
			Assert.Equal(Status.InWork, Host.Stored<Guid>(_userConnection, unreadableParent, "StatusId"));

			// Without CloseOnChildClose the parent stays in work even though its only child is
			// completed.
			var unflaggedParent = Host.Task(_userConnection, ("StatusId", Status.InWork));
			handler.OnSaved(Host.Task(_userConnection, ("StatusId", Status.Completed), ("ParentId", unflaggedParent.PrimaryColumnValue)));
			Assert.Equal(Status.InWork, Host.Stored<Guid>(_userConnection, unflaggedParent, "StatusId"));
		}

		[Fact]
		public void CancelChildCancelsTheOpenChildTasksAndKeepsCompletedOnes()
		{
			// The parent is stored already Canceled; OnSaved on it must cancel its open children.
			var parent = Host.Task(_userConnection, ("StatusId", Status.Canceled));
			var openChild = Host.Task(_userConnection, ("StatusId", Status.InWork), ("ParentId", parent.PrimaryColumnValue));
			var completedChild = Host.Task(_userConnection, ("StatusId", Status.Completed), ("ResultId", Result.Completed),
				("ParentId", parent.PrimaryColumnValue));

			new CancelChildOnCancelParentHandler(_userConnection).OnSaved(parent);

			// The open child gets both status and result Canceled, while the completed child keeps
			// Completed for both.
			Assert.Equal(Status.Canceled, Host.Stored<Guid>(_userConnection, openChild, "StatusId"));
			Assert.Equal(Result.Canceled, Host.Stored<Guid>(_userConnection, openChild, "ResultId"));
			Assert.Equal(Status.Completed, Host.Stored<Guid>(_userConnection, completedChild, "StatusId"));
			Assert.Equal(Result.Completed, Host.Stored<Guid>(_userConnection, completedChild, "ResultId"));
		}

		[Fact]
		public void AddStatusLogKeepsOneOpenPeriodPerStatusAndSkipsApprovals()
		{
			var handler = new AddStatusLogHandler(_userConnection);
			var contactId = _userConnection.CurrentUser.ContactId;
			var task = Host.Task(_userConnection, ("StatusId", Status.NotStarted));

			// Two calls with the same status must still give one row, so a period already open for
			// that status is not opened again.
			handler.OnSaved(task);
			handler.OnSaved(task);

			// A null parameter also matches a row with no DueDate at all, since Equals(null, null)
			// is true. The row must name the current user's contact as creator and modifier.
			Assert.Equal(1, Host.Count(_userConnection, "SmrStatusInActivity", ("ActivityId", task.PrimaryColumnValue),
				("StatusId", Status.NotStarted), ("DueDate", null), ("CreatedById", contactId), ("ModifiedById", contactId)));

			// Moving to InWork must add a second row and close the NotStarted one.
			task.SetColumnValue("StatusId", Status.InWork);
			task.Save(false, true);
			handler.OnSaved(task);

			Assert.Equal(2, Host.Count(_userConnection, "SmrStatusInActivity", ("ActivityId", task.PrimaryColumnValue)));
			// These queries don't filter on ActivityId; they rely on the store holding only this
			// task's rows. The open InWork period must start exactly where the NotStarted period
			// ends.
			var inWorkStart = Host.Query(_userConnection, "SmrStatusInActivity", ("StatusId", Status.InWork), ("DueDate", null))
				.Column("StartDate").ExecuteScalar<DateTime>();
			Assert.Equal(inWorkStart, Host.Query(_userConnection, "SmrStatusInActivity", ("StatusId", Status.NotStarted))
				.Column("DueDate").ExecuteScalar<DateTime>());

			// A task in the approval category gets no status rows.
			var approval = Host.Task(_userConnection, ("StatusId", Status.NotStarted), ("ActivityCategoryId", Constants.ActivityCategory.Approval));
			handler.OnSaved(approval);
			Assert.Equal(0, Host.Count(_userConnection, "SmrStatusInActivity", ("ActivityId", approval.PrimaryColumnValue)));
		}

		[Fact]
		public void SetControllerRemindsTheControllerOnceWhileTheTaskIsNotStarted()
		{
			var handler = new SetControllerInSavedActivityHandler(_userConnection, new RemindingUtils(_userConnection));
			var controllerId = Guid.NewGuid();
			var task = Host.Task(_userConnection, ("StatusId", Status.NotStarted), ("ControllerId", controllerId),
				("Title", "Отчёт"), ("StartDate", DateTime.Now));

			// Called twice, yet Assert.Single requires exactly one reminding for the task.
			handler.OnSaved(task);
			handler.OnSaved(task);

			var reminding = Assert.Single(Host.Remindings(_userConnection, task.PrimaryColumnValue));
			Assert.Equal(controllerId, reminding.GetTypedColumnValue<Guid>("ContactId"));
			Assert.Equal("Вы назначены контролёром задачи «Отчёт»", reminding.GetTypedColumnValue<string>("Description"));
			// Expected as the prefix, then the task Id, an underscore and the controller Id.
			Assert.Equal("SetControllerInActivity" + task.PrimaryColumnValue + "_" + controllerId, reminding.GetTypedColumnValue<string>("Hash"));

			// A task already in work gets no reminding.
			var inWork = Host.Task(_userConnection, ("StatusId", Status.InWork), ("ControllerId", controllerId));
			handler.OnSaved(inWork);
			Assert.Empty(Host.Remindings(_userConnection, inWork.PrimaryColumnValue));
		}

		[Fact]
		public void AddActivityToDeputyHandsTheTaskToTheDeputyOfAnAbsenceCoveringItsStart()
		{
			var handler = new AddActivityToDeputyHandler(_userConnection);
			Guid calendarId = Guid.NewGuid(), ownerId = Guid.NewGuid(), deputyId = Guid.NewGuid();
			// The absence window runs from one day before this start to one day after it, stored
			// in UTC.
			var start = new DateTime(2026, 12, 14, 10, 0, 0);
			// The absence is reached through the owner contact's CalendarId, not through the
			// contact itself.
			Host.Insert(_userConnection, "Contact", ("Id", ownerId), ("CalendarId", calendarId));
			Host.Insert(_userConnection, "SmrAbsence", ("CalendarId", calendarId), ("DeputyId", deputyId), ("ReassignProcessActivity", true),
				("StartDate", start.AddDays(-1).ToUniversalTime()), ("EndDate", start.AddDays(1).ToUniversalTime()));
			// Unsaved, because OnInserting runs before the row exists.
			var task = Host.NewTask(_userConnection, ("OwnerId", ownerId), ("IsSubstitutable", true), ("StartDate", start));

			handler.OnInserting(task);

			// The deputy becomes owner, and the original owner is kept in SubstitutedId.
			Assert.Equal(deputyId, task.GetTypedColumnValue<Guid>("OwnerId"));
			Assert.Equal(ownerId, task.GetTypedColumnValue<Guid>("SubstitutedId"));

			// Two days after the start is past the absence's end, so the owner must stay.
			var afterAbsence = Host.NewTask(_userConnection, ("OwnerId", ownerId), ("IsSubstitutable", true), ("StartDate", start.AddDays(2)));
			// A Reading-category task inside the window must also keep its owner.
			var reading = Host.NewTask(_userConnection, ("OwnerId", ownerId), ("IsSubstitutable", true), ("StartDate", start),
				("ActivityCategoryId", Constants.ActivityCategory.Reading));
			foreach (var unchanged in new[] { afterAbsence, reading })
			{
				handler.OnInserting(unchanged);
				Assert.Equal(ownerId, unchanged.GetTypedColumnValue<Guid>("OwnerId"));
			}
		}
	}
}
