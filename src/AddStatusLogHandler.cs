/*
 * Keeps a status history for task activities in SmrStatusInActivity, where the open interval of an
 * activity is the row whose DueDate is null. When a saved task's status differs from the open
 * row's status, the open row is closed and a new row is opened. Both rows are stamped with the
 * same UTC time and the current user's contact. Approval-category tasks are skipped.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.DB;

namespace ActivityProcessing
{
	internal class AddStatusLogHandler : ISavedActivityHandler
	{
		private readonly UserConnection _userConnection;

		public AddStatusLogHandler(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		private Guid GetLastStatus(Guid activityId)
		{
			// Top(1) returns the status of the open row; a save that keeps the same status
			// therefore adds no row.
			Select selectQuery = new Select(_userConnection)
				.Top(1)
				.From("SmrStatusInActivity")
				.Column("StatusId")
				.Where("ActivityId").IsEqual(Column.Parameter(activityId))
				.And("DueDate").IsNull();

			return selectQuery.ExecuteScalar<Guid>();
		}

		private Guid GetCurrentUserContactId()
		{
			return _userConnection.CurrentUser.ContactId;
		}

		/// <summary>
		/// Closes every open row of the activity, not just one, so at most one open row remains
		/// after the following insert.
		/// </summary>
		private void SetDueDateForLastStatusLog(Guid activityId, DateTime time, Guid userContactId)
		{
			Update updateQuery = new Update(_userConnection, "SmrStatusInActivity")
				.Set("DueDate", Column.Parameter(time))
				.Set("ModifiedById", Column.Parameter(userContactId))
				.Where("ActivityId").IsEqual(Column.Parameter(activityId))
				.And("DueDate").IsNull();

			updateQuery.Execute();
		}

		private void AddNewStatusLog(Guid activityId, Guid newStatus, DateTime time, Guid userContactId)
		{
			Insert insertQuery = new Insert(_userConnection)
				.Into("SmrStatusInActivity")
				.Set("ActivityId", Column.Parameter(activityId))
				.Set("StatusId", Column.Parameter(newStatus))
				.Set("StartDate", Column.Parameter(time))
				.Set("CreatedById", Column.Parameter(userContactId))
				.Set("ModifiedById", Column.Parameter(userContactId));

			insertQuery.Execute();
		}

		public void OnSaved(Entity entity)
		{
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var activityCategoryColumnName = entity.Schema.Columns.FindByName("ActivityCategory").ColumnValueName;
			Guid activityId = entity.GetTypedColumnValue<Guid>("Id");
			Guid status = entity.GetTypedColumnValue<Guid>(statusColumnName);
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			Guid activityCategoryId = entity.GetTypedColumnValue<Guid>(activityCategoryColumnName);

			// Because of the && order, GetLastStatus queries the database only for tasks outside
			// the Approval category.
			if (typeId == Constants.ActivityType.Task && activityCategoryId != Constants.ActivityCategory.Approval && status != GetLastStatus(activityId))
			{
				// One shared timestamp makes the closed row's DueDate equal the new row's
				// StartDate, leaving no gap.
				var curTime = DateTime.UtcNow;
				var userContactId = GetCurrentUserContactId();
				SetDueDateForLastStatusLog(activityId, curTime, userContactId);
				AddNewStatusLog(activityId, status, curTime, userContactId);
			}
		}
	}
}
