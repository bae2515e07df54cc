/*
 * Before a task with a controller is saved, removes its remindings through the shared
 * RemindingUtils when the status leaves Control, or enters Control from InWork or NotStarted.
 */
using System;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public class DeleteControlRemindingHandler : ISavingActivityHandler
	{
		private readonly RemindingUtils _remindingUtils;

		public DeleteControlRemindingHandler(RemindingUtils remindingUtils)
		{
			_remindingUtils = remindingUtils;
		}

		public void OnSaving(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			var controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);
			var statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
			var oldStatusId = entity.GetTypedOldColumnValue<Guid>(statusColumnName);
			// Example: InWork to Control removes them, and so does Control to Completed; Completed
			// to Control keeps them, and so does InWork to Completed.
			if (typeId == Constants.ActivityType.Task && controllerId != Guid.Empty && ((statusId !=
				Constants.ActivityStatus.Control && oldStatusId == Constants.ActivityStatus.Control)
				|| (statusId == Constants.ActivityStatus.Control && (oldStatusId == Constants.ActivityStatus.InWork
				|| oldStatusId == Constants.ActivityStatus.NotStarted))))
			{
				_remindingUtils.RemoveRemindings(entity.PrimaryColumnValue);
			}
		}
	}
}
