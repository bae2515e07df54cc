/*
 * After a task activity is saved, grants its owner group and its controller's user account Read
 * and Edit rights on the record at AllowAndGrant level. The controller is stored as a contact, so
 * GetUserId first maps it to the SysAdminUnit row with that ContactId. Work runs under the system
 * user connection. Other activity types get no rights here.
 */
using Terrasoft.Core;
using Terrasoft.Core.Entities;
using Terrasoft.Core.DB;
using Terrasoft.Core.Configuration;
using System;

namespace ActivityProcessing
{
	public class AddRigthsHandler : ISavedActivityHandler
	{
		private readonly UserConnection _userConnection;

		public AddRigthsHandler(UserConnection userConnection)
		{
			_userConnection = userConnection.AppConnection.SystemUserConnection;
		}

		/// <summary>
		/// Grants one operation per call, so read and edit each need a separate call.
		/// </summary>
		private void SetRecordRight(Guid adminUnitId, string schemaName, Guid administratedRecordId, EntitySchemaRecordRightOperation operation)
		{
			_userConnection.DBSecurityEngine.SetEntitySchemaRecordRightLevel(adminUnitId, schemaName, administratedRecordId, operation, EntitySchemaRecordRightLevel.AllowAndGrant, false);
		}

		public void OnSaved(Entity entity)
		{
			var ownerGroupColumnName = entity.Schema.Columns.FindByName("OwnerGroup").ColumnValueName;
			var controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			Guid typeId = entity.GetTypedColumnValue<Guid>(typeColumnName);
			Guid ownerGroupId = entity.GetTypedColumnValue<Guid>(ownerGroupColumnName);
			Guid controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);

			if (typeId == Constants.ActivityType.Task) {
				if (ownerGroupId != Guid.Empty)
				{
					SetRecordRight(ownerGroupId, entity.Schema.Name, entity.PrimaryColumnValue, EntitySchemaRecordRightOperation.Read);
					SetRecordRight(ownerGroupId, entity.Schema.Name, entity.PrimaryColumnValue, EntitySchemaRecordRightOperation.Edit);
				}
				if (controllerId != Guid.Empty)
				{
					Guid controllerUserId = GetUserId(controllerId);
					// A controller contact with no linked user account gets no rights.
					if (controllerUserId != Guid.Empty)
					{
						SetRecordRight(controllerUserId, entity.Schema.Name, entity.PrimaryColumnValue, EntitySchemaRecordRightOperation.Read);
						SetRecordRight(controllerUserId, entity.Schema.Name, entity.PrimaryColumnValue, EntitySchemaRecordRightOperation.Edit);
					}
				}
			} 
		}

		private Guid GetUserId(Guid controllerId)
		{
			// Top(1) takes a single admin unit if several share the contact.
			Select controllerUserIdSelect = new Select(_userConnection)
				.Top(1)
				.From("SysAdminUnit")
				.Column("Id")
				.Where("ContactId").IsEqual(Column.Parameter(controllerId));
			
			return controllerUserIdSelect.ExecuteScalar<Guid>();
		}
	}
}
