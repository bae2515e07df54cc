/*
 * Before a new activity is inserted, reassigns it from its owner to a deputy when the owner's
 * calendar has an absence covering the activity's start date, and keeps the original owner in the
 * Substituted column. Queries run under the application's system user connection rather than the
 * caller's.
 */
namespace ActivityProcessing
{
	using System;
	using Terrasoft.Core;
	using Terrasoft.Core.Entities;
	using Terrasoft.Core.DB;

	internal class AddActivityToDeputyHandler : IInsertingActivityHandler
	{
		private readonly UserConnection _userConnection;

		public AddActivityToDeputyHandler(UserConnection userConnection)
		{
			_userConnection = userConnection.AppConnection.SystemUserConnection;
		}

		public void OnInserting(Entity entity)
		{
			var activityCategoryColumnName = entity.Schema.Columns.FindByName("ActivityCategory").ColumnValueName;
			var isSubstitutableColumnName = entity.Schema.Columns.FindByName("IsSubstitutable").ColumnValueName;
			Guid activityCategoryId = entity.GetTypedColumnValue<Guid>(activityCategoryColumnName);
			bool isActivitySubstitutable = entity.GetTypedColumnValue<bool>(isSubstitutableColumnName);
			// Reading-category activities, and those not marked substitutable, keep their owner.
			if (activityCategoryId != Constants.ActivityCategory.Reading && isActivitySubstitutable)
			{
				var ownerColumnName = entity.Schema.Columns.FindByName("Owner").ColumnValueName;
				var startDateColumnName = entity.Schema.Columns.FindByName("StartDate").ColumnValueName;
				var substitutedColumnName = entity.Schema.Columns.FindByName("Substituted").ColumnValueName;
				Guid activityOwnerId = entity.GetTypedColumnValue<Guid>(ownerColumnName);
				// Converted to UTC before it is compared with the absence's StartDate and EndDate.
				DateTime activityStartDate = entity.GetTypedColumnValue<DateTime>(startDateColumnName).ToUniversalTime();
				if (activityOwnerId != Guid.Empty)
				{
					Guid deputyId = GetDeputy(activityOwnerId,activityStartDate);
					// Guid.Empty is treated as no deputy, which leaves Owner and Substituted
					// unchanged.
					if (deputyId != Guid.Empty)
					{
						entity.SetColumnValue(ownerColumnName, deputyId);
						entity.SetColumnValue(substitutedColumnName, activityOwnerId);
					}
				}
			}
		}

		private Guid GetDeputy(Guid ownerId, DateTime startDate)
		{
			// Absences are matched to the owner through the CalendarId shared by absence and
			// contact, and only absences flagged ReassignProcessActivity count. The date test is
			// inclusive at both ends: an absence ending on the start date itself still applies.
			Select select = new Select(_userConnection)
				.Column("sa", "DeputyId")
					.From("SmrAbsence").As("sa")
					.InnerJoin("Contact").As("ct").On("sa", "CalendarId").IsEqual("ct", "CalendarId")
					.Where("ct", "Id").IsEqual(Column.Parameter(ownerId))
					.And("sa", "ReassignProcessActivity").IsEqual(Column.Parameter(true))
					.And("sa", "EndDate").IsGreaterOrEqual(Column.Parameter(startDate))
					.And("sa", "StartDate").IsLessOrEqual(Column.Parameter(startDate));

			return select.ExecuteScalar<Guid>();
		}
	}
}
