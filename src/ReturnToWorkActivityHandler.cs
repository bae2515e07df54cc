/*
 * Notifies a task's owner when the task is returned from Control to InWork. OnSaving checks the
 * task type, a non-empty controller and that exact status transition, then looks up the
 * controller's contact name. It fills a localized template with the title and that name.
 * RemindingUtils then creates a reminder addressed to the owner, authored by the current user's
 * contact and keyed by a hash of the activity and controller ids.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Common;

namespace ActivityProcessing
{
	public class ReturnToWorkActivityHandler : ISavingActivityHandler
	{
		private readonly UserConnection _userConnection;
		private readonly RemindingUtils _remindingUtils;


		public ReturnToWorkActivityHandler(UserConnection userConnection, RemindingUtils remindingUtils)
		{
			_userConnection = userConnection;
			_remindingUtils = remindingUtils;
		}

		/// <summary>
		/// Uses the current culture's template, or the default culture's when the current value is
		/// null.
		/// </summary>
		private string GetLczStringValue()
		{
			var lczString = new LocalizableString(_userConnection.Workspace.ResourceStorage, "ValmevioTaskLocalization", "LocalizableStrings.ReturnToWorkActivityTemplate.Value");
			return lczString.Value ?? lczString.GetCultureValue(GeneralResourceStorage.DefCulture, false);
		}


		/// <summary>
		/// Activity A with controller C gives "ReturnToWorkActivity" + A + "_" + C. The prefix
		/// keeps these keys distinct from the other handlers' keys for the same pair.
		/// </summary>
		public string GenerateHash(Guid activityId, Guid controllerId)
		{
			return "ReturnToWorkActivity" + activityId.ToString() + "_" + controllerId.ToString();
		}

		public void OnSaving(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;
			var titleColumnName = entity.Schema.Columns.FindByName("Title").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var ownerColumnName = entity.Schema.Columns.FindByName("Owner").ColumnValueName;
			var startDateColumnName = entity.Schema.Columns.FindByName("StartDate").ColumnValueName;

			var type = entity.GetTypedColumnValue<Guid>(typeColumnName);
			var owner = entity.GetTypedColumnValue<Guid>(ownerColumnName);
			var controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);
			var status = entity.GetTypedColumnValue<Guid>(statusColumnName);
			var oldStatus = entity.GetTypedOldColumnValue<Guid>(statusColumnName);
			var title = entity.GetTypedColumnValue<string>(titleColumnName);
			var startDate = entity.GetTypedColumnValue<DateTime>(startDateColumnName);

			// Only Control straight to InWork matches; Control to NotStarted or Completed does
			// not. No existing-hash check is made here, so each such transition adds another
			// reminder.
			if (type == Constants.ActivityType.Task &&
				controllerId != Guid.Empty && 
				status == Constants.ActivityStatus.InWork && 
				oldStatus == Constants.ActivityStatus.Control)
			{
				var hash = GenerateHash(entity.PrimaryColumnValue, controllerId);
				var controllerName = GetControllerName(controllerId);
				// Template placeholder {0} receives the title and {1} the controller's name.
				var description = string.Format(GetLczStringValue(), title, controllerName);
				_remindingUtils.CreateRemindingForActivity(startDate, entity.PrimaryColumnValue, description, description, owner, _userConnection.CurrentUser.ContactId, hash);
			}
		}

		/// <summary>
		/// Reads the Name column of the Contact row whose Id equals the controller id.
		/// </summary>
		private string GetControllerName(Guid controllerId)
		{
			var select = new Select(_userConnection)
					.Column("Name")
					.From("Contact")
					.Where("Id").IsEqual(Column.Parameter(controllerId));
			return select.ExecuteScalar<string>();
		}
	}
}
