/*
 * Builds one new task on a connection with its own empty in-memory store and runs the handler's
 * events in the host's order. OnInserting and OnSaving run before Save, and OnSaved runs after it,
 * so the handlers after the save see the stored row. The adapter collects every log event, and the
 * loop prints each one's level and message.
 */
using System;
using ActivityProcessing;
using Common.Logging;
using Common.Logging.Simple;
using Terrasoft.Core;

namespace Example
{
	/// <summary>
	/// Does the host's part for one new task: inserting, saving, storing and saved, then prints
	/// what ActivityHandler logged.
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			var logs = new CapturingLoggerFactoryAdapter();
			// The adapter is installed before any handler call, so each event logged through
			// LogManager lands in logs.
			LogManager.Adapter = logs;
			var userConnection = new UserConnection(new SysUserInfo { Id = Guid.NewGuid(), ContactId = Guid.NewGuid() });
			var activity = userConnection.EntitySchemaManager.GetInstanceByName("Activity").CreateEntity(userConnection);
			// Gives the entity a new Id; Save finds or adds its Activity row by that Id.
			activity.SetDefColumnValues();
			activity.SetColumnValue("TypeId", Constants.ActivityType.Task);
			activity.SetColumnValue("Title", "Подготовить отчёт");
			activity.SetColumnValue("OwnerId", userConnection.CurrentUser.ContactId);
			activity.SetColumnValue("StatusId", Constants.ActivityStatus.NotStarted);
			activity.SetColumnValue("StartDate", DateTime.Now);

			var activityHandler = new ActivityHandler(userConnection);
			activityHandler.OnInserting(activity);
			activityHandler.OnSaving(activity);
			activity.Save(false, true);
			activityHandler.OnSaved(activity);

			foreach (var loggerEvent in logs.LoggerEvents)
			{
				Console.WriteLine(loggerEvent.Level + ": " + loggerEvent.RenderedMessage);
			}
		}
	}
}
