/*
 * Creates and deletes Reminding records tied to activities. CreateRemindingForActivity writes one
 * reminder with fixed source, schema and notification type ids, a caller-supplied Hash key and a
 * remind time derived from the start date. RemoveRemindings deletes every reminder of that
 * notification type whose subject is the given activity.
 */
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public class RemindingUtils
	{
		/// <summary>
		/// These fixed ids are written into every reminder. RemoveRemindings filters on
		/// RemindingNotificationTypeId, so the reminders it finds are those of this notification
		/// type.
		/// </summary>
		public static readonly Guid NotificationSourceId = new Guid("FFC7B9EC-B411-40D7-9476-0ADAE213F0E7");
		public static readonly Guid ActivitySchemaUid = new Guid("c449d832-a4cc-4b01-b9d5-8a12c42a9f89");
		public static readonly Guid RemindingNotificationTypeId = new Guid("9EE66ABE-EC9D-4667-8995-29E8765DE2D5");

	
		private readonly UserConnection _userConnection;


		public RemindingUtils(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public void CreateRemindingForActivity(DateTime startDate, Guid activityId, string caption, string description,
			Guid contactId, Guid authorId, string hash)
		{
			var currDate = _userConnection.CurrentUser.GetCurrentDateTime();

			EntitySchema schemaReminding = _userConnection.EntitySchemaManager.GetInstanceByName("Reminding");
			Entity reminding = schemaReminding.CreateEntity(_userConnection);
			// The record is saved under the current user's rights, not admin rights.
			reminding.UseAdminRights = false;
			reminding.SetDefColumnValues();
			reminding.SetColumnValue("SubjectId", activityId);
			reminding.SetColumnValue("SubjectCaption", caption);
			reminding.SetColumnValue("Description", caption);
			reminding.SetColumnValue("ContactId", contactId);
			reminding.SetColumnValue("AuthorId", authorId);
			// Reminds ten minutes before the start unless that moment has already passed. With a
			// start of 14:00 and now 13:00, the remind time is 13:50; with now 13:55, it is 14:00.
			reminding.SetColumnValue("RemindTime", currDate > startDate.AddMinutes(-10) ? startDate : startDate.AddMinutes(-10));
			reminding.SetColumnValue("SourceId", NotificationSourceId);
			reminding.SetColumnValue("SysEntitySchemaId", ActivitySchemaUid);
			reminding.SetColumnValue("NotificationTypeId", RemindingNotificationTypeId);
			reminding.SetColumnValue("Hash", hash);
			reminding.Save(false, true);
		}

		public void RemoveRemindings(Guid activityId)
		{
			// The query runs under the current user's rights and skips display values, since only
			// the entities themselves are needed for deletion.
			EntitySchemaQuery remindingSelect = new EntitySchemaQuery(_userConnection.EntitySchemaManager, "Reminding")
			{
				UseAdminRights = false,
				IgnoreDisplayValues = true
			};
			remindingSelect.AddAllSchemaColumns(false);
			remindingSelect.Filters.Add(remindingSelect.CreateFilterWithParameters(
				FilterComparisonType.Equal,
				"NotificationType",
				RemindingNotificationTypeId
			));
			remindingSelect.Filters.Add(remindingSelect.CreateFilterWithParameters(
				FilterComparisonType.Equal,
				"SubjectId",
				activityId
			));
			// Loads the matching reminders and deletes them one at a time from the head of the
			// collection until it is empty.
			EntityCollection collection = remindingSelect.GetEntityCollection(_userConnection);
			while (collection.Count > 0)
			{
				collection[0].Delete();
			}
		}
	}
}
