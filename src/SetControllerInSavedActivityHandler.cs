/*
 * After a task is saved with a controller set, creates one reminder for that controller. OnSaved
 * acts on tasks with a controller, no result and a status other than InWork or Control. It builds
 * a hash from the activity and controller ids. It creates the reminder through RemindingUtils only
 * when no Reminding row with that hash exists, so saving the same task again does not repeat it.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Common;

namespace ActivityProcessing
{
	public class SetControllerInSavedActivityHandler : ISavedActivityHandler
	{
		private readonly UserConnection _userConnection;
		private readonly RemindingUtils _remindingUtils;


		public SetControllerInSavedActivityHandler(UserConnection userConnection, RemindingUtils remindingUtils)
		{
			_userConnection = userConnection;
			_remindingUtils = remindingUtils;
		}


		/// <summary>
		/// Activity A with controller C gives "SetControllerInActivity" + A + "_" + C. Assigning a
		/// different controller yields a new key and so a new reminder.
		/// </summary>
		public string GenerateHash(Guid activityId, Guid controllerId)
		{
			return "SetControllerInActivity" + activityId.ToString() + "_" + controllerId.ToString();
		}

		private string GetLczStringValue()
		{
			var lczString = new LocalizableString(_userConnection.Workspace.ResourceStorage, "ValmevioTaskLocalization", "LocalizableStrings.SetControllerInActivityTemplate.Value");
			return lczString.Value ?? lczString.GetCultureValue(GeneralResourceStorage.DefCulture, false);
		}

		public void OnSaved(Entity entity)
		{
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;
			var titleColumnName = entity.Schema.Columns.FindByName("Title").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var resultColumnName = entity.Schema.Columns.FindByName("Result").ColumnValueName;
			var startDateColumnName = entity.Schema.Columns.FindByName("StartDate").ColumnValueName;

			var type = entity.GetTypedColumnValue<Guid>(typeColumnName);
			var controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);
			var status = entity.GetTypedColumnValue<Guid>(statusColumnName);
			var result = entity.GetTypedColumnValue<Guid>(resultColumnName);
			var title = entity.GetTypedColumnValue<string>(titleColumnName);
			var startDate = entity.GetTypedColumnValue<DateTime>(startDateColumnName);

			// A newly saved NotStarted task with a controller and no result passes. The same task
			// moved to InWork or Control, or given a result, does not.
			if (type == Constants.ActivityType.Task &&
				controllerId != Guid.Empty &&
				result == Guid.Empty &&
				status != Constants.ActivityStatus.InWork &&
				status != Constants.ActivityStatus.Control)
			{
				var hash = GenerateHash(entity.PrimaryColumnValue, controllerId);
				// The check runs before creation, so repeated saves for the same activity and
				// controller pair leave exactly one reminder with this hash.
				if (!ExistReminding(hash))
				{
					// The localized template's placeholder {0} receives the task title.
					var description = string.Format(GetLczStringValue(), title);
					_remindingUtils.CreateRemindingForActivity(startDate, entity.PrimaryColumnValue, description, description, controllerId, _userConnection.CurrentUser.ContactId, hash);
				}
			}
		}

		/// <summary>
		/// Counts Reminding rows with this Hash; any count above zero means a reminder already
		/// exists.
		/// </summary>
		private bool ExistReminding(string hash)
		{
			var select = new Select(_userConnection)
					.Column(Func.Count("Id"))
					.From("Reminding")
					.Where("Hash").IsEqual(Column.Parameter(hash));
			int result = select.ExecuteScalar<int>();

			if (result > 0)
			{
				return true;
			}

			return false;
		}
	}


}
