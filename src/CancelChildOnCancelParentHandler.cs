/*
 * When a task activity is saved with status Canceled, cancels each of its direct child tasks that
 * is not yet Canceled or Completed, setting both status and result to Canceled.
 */
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using System;

namespace ActivityProcessing
{
	public class CancelChildOnCancelParentHandler : ISavedActivityHandler
	{
		private readonly UserConnection _userConnection;

		public CancelChildOnCancelParentHandler(UserConnection userConnection)
		{
			_userConnection = userConnection;

		}

		public void OnSaved(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			if (typeId == Constants.ActivityType.Task)
			{
				var statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
				if (statusId == Constants.ActivityStatus.Canceled)
				{
					CloseChildrenActivity(entity.PrimaryColumnValue);
				}
			}
		}

		private void CloseChildrenActivity(Guid activityId)
		{
			// With UseAdminRights false, only children the connection's user may read are found;
			// the others stay unchanged.
			var allActivitiesSchemaQuery = new EntitySchemaQuery(_userConnection.EntitySchemaManager.FindInstanceByName("Activity"))
			{
				UseAdminRights = false
			};
			allActivitiesSchemaQuery.AddAllSchemaColumns(true);
			allActivitiesSchemaQuery.Filters.Add(allActivitiesSchemaQuery.CreateFilterWithParameters(FilterComparisonType.Equal, "Parent", activityId));
			allActivitiesSchemaQuery.Filters.Add(allActivitiesSchemaQuery.CreateFilterWithParameters(FilterComparisonType.Equal, "Type", Constants.ActivityType.Task));
			// Excluding children that are already Canceled avoids saving them again.
			allActivitiesSchemaQuery.Filters.Add(allActivitiesSchemaQuery.CreateFilterWithParameters(FilterComparisonType.NotEqual, "Status", Constants.ActivityStatus.Canceled));
			allActivitiesSchemaQuery.Filters.Add(allActivitiesSchemaQuery.CreateFilterWithParameters(FilterComparisonType.NotEqual, "Status", Constants.ActivityStatus.Completed));

			EntityCollection col = allActivitiesSchemaQuery.GetEntityCollection(_userConnection);
			foreach (Entity e in col)
			{
				e.UseAdminRights = false;
				e.SetColumnValue("StatusId", Constants.ActivityStatus.Canceled);
				e.SetColumnValue("ResultId", Constants.ActivityResult.Canceled);
				// Children are saved one at a time; an exception stops the loop and leaves the
				// remaining children unchanged, and ActivityHandler then logs it.
				e.Save(false, true);
			}
		}
	}
}
