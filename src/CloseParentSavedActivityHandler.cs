/*
 * When a child task is saved as Completed, decides whether its parent moves on. This happens only
 * if the parent has CloseOnChildClose set and every child of the parent is Completed, as counted
 * by two separate queries. A parent with no controller is then set to Completed with result
 * Completed. A parent with a controller is set to Control instead, and its result is left alone.
 * Reading and saving the parent respect the current user's rights.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Terrasoft.Core.DB;

namespace ActivityProcessing
{
	public class CloseParentSavedActivityHandler : ISavedActivityHandler
	{
		private readonly UserConnection _userConnection;

		public CloseParentSavedActivityHandler(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		private void CloseParentActivity(Guid parentId)
		{
			var parentsSchemaQuery = new EntitySchemaQuery(_userConnection.EntitySchemaManager.FindInstanceByName("Activity"))
			{
				UseAdminRights = false
			};
			parentsSchemaQuery.AddAllSchemaColumns(true);
			Entity parent = parentsSchemaQuery.GetEntity(_userConnection, parentId);
			// A parent the user may not read, or one already completed, is left alone.
			if (parent == null || parent.GetTypedColumnValue<Guid>("StatusId") == Constants.ActivityStatus.Completed)
			{
				return;
			}
			parent.UseAdminRights = false;
			parent.SetColumnValue("StatusId", Constants.ActivityStatus.Completed);
			parent.SetColumnValue("ResultId", Constants.ActivityResult.Completed);
			// Status and result change together here; ControlParentActivity changes only the
			// status.
			parent.Save(false, true);
		}

		private void ControlParentActivity(Guid parentId)
		{
			var parentsSchemaQuery = new EntitySchemaQuery(_userConnection.EntitySchemaManager.FindInstanceByName("Activity"))
			{
				UseAdminRights = false
			};
			parentsSchemaQuery.AddAllSchemaColumns(true);
			Entity parent = parentsSchemaQuery.GetEntity(_userConnection, parentId);
			// A parent the user may not read, or one already completed, is left alone.
			if (parent == null || parent.GetTypedColumnValue<Guid>("StatusId") == Constants.ActivityStatus.Completed)
			{
				return;
			}
			parent.UseAdminRights = false;
			// The guard only skips Completed parents, so a parent already in Control is saved
			// again on a later child completion.
			parent.SetColumnValue("StatusId", Constants.ActivityStatus.Control);
			parent.Save(false, true);
		}

		/// <summary>
		/// Counts children of any type and status, so a child of another activity type that is not
		/// Completed keeps the parent open.
		/// </summary>
		private int GetChildActivitiesCount(Guid parentId)
		{
			Select select = new Select(_userConnection)
				.From("Activity")
				.Column(Func.Count("Id"))
				.Where("ParentId").IsEqual(Column.Parameter(parentId));

			return select.ExecuteScalar<int>();
		}
		  private int GetChildActivitiesCountInStatusCompleted(Guid parentId)
		{
			Select select = new Select(_userConnection)
				.From("Activity")
				.Column(Func.Count("Id"))
				.Where("ParentId").IsEqual(Column.Parameter(parentId))
				.And("StatusId").IsEqual(Column.Parameter(Constants.ActivityStatus.Completed));

			return select.ExecuteScalar<int>();
		}

		private bool IsCloseParentOnClosingChild(Guid parentId)
		{
			Select select = new Select(_userConnection)
				.From("Activity")
				.Column("CloseOnChildClose")
				.Where("Id").IsEqual(Column.Parameter(parentId));

			return select.ExecuteScalar<bool>();
		}

		private Guid GetController(Guid id)
		{
			Select select = new Select(_userConnection)
				.From("Activity")
				.Column("ControllerId")
				.Where("Id").IsEqual(Column.Parameter(id));

			return select.ExecuteScalar<Guid>();
		}

		public void OnSaved(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var parentColumnName = entity.Schema.Columns.FindByName("Parent").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			if (typeId == Constants.ActivityType.Task)
			{
				Guid statusId = entity.GetTypedColumnValue<Guid>(statusColumnName);
				Guid parentId = entity.GetTypedColumnValue<Guid>(parentColumnName);
				if (statusId == Constants.ActivityStatus.Completed && parentId != Guid.Empty)
				{
				 // Example: a parent with 3 children, 2 of them Completed, gives 3 != 2 and
				 // nothing happens; when the third completes, both counts are 3 and the parent
				 // moves on.
				 if(IsCloseParentOnClosingChild(parentId))
					{
						int childCount = GetChildActivitiesCount(parentId);
						int childCountStatusCompleted = GetChildActivitiesCountInStatusCompleted(parentId);
						if (childCount == childCountStatusCompleted)
						{
							// The controller is read from the database row, before the parent
							// entity is loaded.
							Guid controllerId = GetController(parentId);
							if (controllerId == Guid.Empty)
							{
								CloseParentActivity(parentId);
							}
							else
							{
								ControlParentActivity(parentId);
							}
						}
				 }
				}
			}
		}
	}
}
