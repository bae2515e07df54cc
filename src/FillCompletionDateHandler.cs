/*
 * Keeps a task's CompletionTime in step with its status before save: stamped when the status
 * becomes Completed, cleared when it leaves Completed.
 */
using System;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Common;

namespace ActivityProcessing
{
	public class FillCompletionDateHandler : ISavingActivityHandler
	{
		public void OnSaving(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);

			if (typeId == Constants.ActivityType.Task)
			{
				Guid statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
				Guid oldStatusId = entity.GetTypedOldColumnValue<Guid>(statusColumnName);
				if (!IsClosedStatus(oldStatusId) && IsClosedStatus(statusId))
				{
					// Uses local server time (DateTime.Now), unlike the UTC stamps in the status
					// log.
					entity.SetColumnValue("CompletionTime", DateTime.Now);
				}
				else if (IsClosedStatus(oldStatusId) && !IsClosedStatus(statusId))
				{
					// Saving Completed again, or any other status change, leaves CompletionTime
					// untouched.
					entity.SetColumnValue("CompletionTime", null);
				}
			}
		}

		private bool IsClosedStatus(Guid statusId)
		{
			return statusId == Constants.ActivityStatus.Completed;
		}
	}
}
