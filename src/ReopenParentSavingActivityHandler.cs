/*
 * Reopens a parent activity when one of its child activities is reopened. On saving, if the status
 * moves from Completed or Control back to InWork or NotStarted, the handler loads the activity
 * named in the Parent column. If that parent is itself Completed or Control, it is set to InWork
 * with its result cleared.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public class ReopenParentSavingActivityHandler : ISavingActivityHandler
	{
		private readonly UserConnection _userConnection;


		public ReopenParentSavingActivityHandler(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void OnSaving(Entity entity)
		{
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var parentColumnName = entity.Schema.Columns.FindByName("Parent").ColumnValueName;

			var status = entity.GetTypedColumnValue<Guid>(statusColumnName);
			var oldStatus = entity.GetTypedOldColumnValue<Guid>(statusColumnName);

			if ((oldStatus == Constants.ActivityStatus.Completed || oldStatus == Constants.ActivityStatus.Control) && 
				(status == Constants.ActivityStatus.InWork || status == Constants.ActivityStatus.NotStarted))
			{
				var parentId = entity.GetTypedColumnValue<Guid>(parentColumnName);
				ReopenParentActivity(parentId);
			}
		}

		/// <summary>
		/// Loads the parent with all schema columns under the current user's rights; when no entity
		/// is returned, nothing is changed.
		/// </summary>
		private void ReopenParentActivity(Guid parentId)
		{
			var entitySelectQuery = new EntitySchemaQuery(_userConnection.EntitySchemaManager.FindInstanceByName("Activity"))
			{
				UseAdminRights = false
			};

			entitySelectQuery.AddAllSchemaColumns(true);

			var parent = entitySelectQuery.GetEntity(_userConnection, parentId);
			if (parent != null)
			{
				var statusColumnName = parent.Schema.Columns.FindByName("Status").ColumnValueName;
				var currentParentStatus = parent.GetTypedColumnValue<Guid>(statusColumnName);
				// Parents already InWork or NotStarted are left untouched, so reopening further
				// children of an open parent causes no extra save.
				if (currentParentStatus == Constants.ActivityStatus.Completed || currentParentStatus == Constants.ActivityStatus.Control)
				{
					parent.UseAdminRights = false;
					parent.SetColumnValue("StatusId", Constants.ActivityStatus.InWork);
					// The result is cleared together with the status change, so the reopened
					// parent carries no result.
					parent.SetColumnValue("ResultId", null);
					parent.Save(false, true);
				}
			}
		}
	}
}
