/*
 * Runs one new completed task through all three events without a licence. Each event must log the
 * licence error, and no handler may act: the task gets no CompletionTime and no status log row is
 * written.
 */
using System;
using System.Linq;
using Common.Logging;
using Common.Logging.Simple;
using Xunit;

namespace ActivityProcessing.Tests
{
	/// <summary>
	/// The host's entry point, behind the licence check that the stand-in host always refuses.
	/// </summary>
	public class ActivityHandlerTests
	{
		[Fact]
		public void WithoutLicenceEachEventLogsTheErrorAndRunsNoHandler()
		{
			var adapter = new CapturingLoggerFactoryAdapter();
			LogManager.Adapter = adapter;
			var userConnection = Host.Connect();
			var activityHandler = new ActivityHandler(userConnection);
			var task = Host.NewTask(userConnection, ("StatusId", Constants.ActivityStatus.Completed));

			activityHandler.OnInserting(task);
			activityHandler.OnSaving(task);
			task.Save(false, true);
			activityHandler.OnSaved(task);

			// Exactly three, one per event, so an event that skips or repeats the check fails the
			// count.
			Assert.Equal(3, adapter.LoggerEvents.Count(e => e.Level == LogLevel.Error && e.RenderedMessage == "Нет лицензий на продукт TaskControl"));
			Assert.Null(task.GetTypedColumnValue<object>("CompletionTime"));
			Assert.Equal(0, Host.Count(userConnection, "SmrStatusInActivity"));
		}
	}
}
