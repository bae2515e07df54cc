/*
 * Creates a reminder for a task's controller when the task moves into the Control status from
 * InWork or NotStarted. OnSaving reads the type, controller, old and new status, title and start
 * date from the entity. On a matching transition it builds a hash from the activity and controller
 * ids and fills a localized template with the title. It then passes these to RemindingUtils, with
 * the current user's contact as author and the controller as recipient.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;
using Terrasoft.Common;

namespace ActivityProcessing
{
	public class NeedControlSavedActivityHandler : ISavingActivityHandler
	{
		private readonly UserConnection _userConnection;
		private readonly RemindingUtils _remindingUtils;


		public NeedControlSavedActivityHandler(UserConnection userConnection, RemindingUtils remindingUtils)
		{
			_userConnection = userConnection;
			_remindingUtils = remindingUtils;
		}

		/// <summary>
		/// Returns the template for the current culture, falling back to the default culture's
		/// value when the current one is null; OnSaving fills placeholder {0} with the title.
		/// </summary>
		private string GetLczStringValue()
		{
			var lczString = new LocalizableString(_userConnection.Workspace.ResourceStorage, "ValmevioTaskLocalization", "LocalizableStrings.NeedControlActivityTemplate.Value");
			return lczString.Value ?? lczString.GetCultureValue(GeneralResourceStorage.DefCulture, false);
		}

		/// <summary>
		/// Builds the reminder Hash key, e.g. activity A with controller C gives
		/// "NeedControlActivity" + A + "_" + C, tying the key to one activity and controller pair.
		/// </summary>
		public string GenerateHash(Guid activityId, Guid controllerId)
		{
			return "NeedControlActivity" + activityId.ToString() + "_" + controllerId.ToString();
		}

		public void OnSaving(Entity entity)
		{
			// ColumnValueName gives the name under which each column's stored value is read, which
			// for lookup columns such as Type, Controller and Status is their id value.
			var typeColumnName = entity.Schema.Columns.FindByName("Type").ColumnValueName;
			var controllerColumnName = entity.Schema.Columns.FindByName("Controller").ColumnValueName;
			var titleColumnName = entity.Schema.Columns.FindByName("Title").ColumnValueName;
			var statusColumnName = entity.Schema.Columns.FindByName("Status").ColumnValueName;
			var startDateColumnName = entity.Schema.Columns.FindByName("StartDate").ColumnValueName;

			var type = entity.GetTypedColumnValue<Guid>(typeColumnName);
			var controllerId = entity.GetTypedColumnValue<Guid>(controllerColumnName);
			var status = entity.GetTypedColumnValue<Guid>(statusColumnName);
			var oldStatus = entity.GetTypedOldColumnValue<Guid>(statusColumnName);
			var title = entity.GetTypedColumnValue<string>(titleColumnName);
			var startDate = entity.GetTypedColumnValue<DateTime>(startDateColumnName);

			// Matches only the step into Control. A task already in Control that is saved again
			// has old status Control and is skipped, as is a task with an empty controller.
			if (type == Constants.ActivityType.Task && controllerId != Guid.Empty && status == Constants.ActivityStatus.Control &&  (oldStatus == Constants.ActivityStatus.InWork || oldStatus == Constants.ActivityStatus.NotStarted))
			{
				var hash = GenerateHash(entity.PrimaryColumnValue, controllerId);
				var description = string.Format(GetLczStringValue(), title);
				_remindingUtils.CreateRemindingForActivity(startDate, entity.PrimaryColumnValue, description, description, controllerId, _userConnection.CurrentUser.ContactId, hash);
			}
		}

		/// <summary>
		/// Counts Reminding rows carrying the given Hash and reports whether at least one exists.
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
