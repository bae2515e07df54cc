/*
 * Dispatches activity entity events (inserting, saving, saved) to fixed, ordered lists of
 * handlers, but only when the current user holds the operation license checked by LicenceExists.
 * The constructor creates one RemindingUtils instance and hands it to several saving handlers and
 * to the saved controller handler, so they all share the same helper. Each handler runs in its own
 * try/catch, so a failing handler is logged and the next one still runs, and no exception reaches
 * the caller.
 */
using Common.Logging;
using System;
using System.Collections.Generic;
using Terrasoft.Core;
using Terrasoft.Core.Entities;

namespace ActivityProcessing
{
	public class ActivityHandler
	{
		private readonly UserConnection _userConnection;
		private readonly LicHelper _licHelper;
		private readonly IList<ISavedActivityHandler> _savedHandlers;
		private readonly IList<ISavingActivityHandler> _savingHandlers;
		private readonly IList<IInsertingActivityHandler> _insertingHandlers;
		private readonly RemindingUtils _remindingUtils;
		private readonly ILog _logger;

		/// <summary>
		/// The handler lists are built only after _remindingUtils is assigned, because several
		/// handler constructors take it; building them first would pass null.
		/// </summary>
		public ActivityHandler(UserConnection userConnection)
		{
			_logger = LogManager.GetLogger("Common");
			_userConnection = userConnection;
			_licHelper = new LicHelper(userConnection);
			_remindingUtils = new RemindingUtils(_userConnection);
			_savedHandlers = ConstructSavedHandlers();
			_savingHandlers = ConstructSavingHandlers();
			_insertingHandlers = ConstructInsertingHandlers();
		}

		  /// <summary>
		  /// Checked again on every event call with no caching, so a license change takes effect on
		  /// the next save.
		  /// </summary>
		  public bool LicenceExists()
		{
			bool userHasLicense = _licHelper.GetUserHasOperationLicense(_userConnection.CurrentUser.Id, "Samarasoft.TaskControl.Use");
			return userHasLicense;
		}

		private IList<ISavingActivityHandler> ConstructSavingHandlers()
		{
			// Handlers run in list order on the same entity, so a column value set by one is
			// already visible to the handlers after it.
			return new List<ISavingActivityHandler>
			{
				new FillCompletionDateHandler(),
				new CalculateDueDateHandler(),
				new DeleteControlRemindingHandler(_remindingUtils),
				new ReturnToWorkActivityHandler(_userConnection, _remindingUtils),
				new NeedControlSavedActivityHandler(_userConnection, _remindingUtils),
				new ReopenParentSavingActivityHandler(_userConnection)
			};
		}

		private IList<ISavedActivityHandler> ConstructSavedHandlers()
		{

			return new List<ISavedActivityHandler>
			{
				new AddRigthsHandler(_userConnection),
				new CloseParentSavedActivityHandler(_userConnection),
				new CancelChildOnCancelParentHandler(_userConnection),
				new AddStatusLogHandler(_userConnection),
				new SetControllerInSavedActivityHandler(_userConnection, _remindingUtils)
			};
		}

		private IList<IInsertingActivityHandler> ConstructInsertingHandlers()
		{

			return new List<IInsertingActivityHandler>
			{
				new AddActivityToDeputyHandler(_userConnection)
			};
		}

		public void OnSaved(Entity entity)
		{
			// Without a license no handler runs and only an error is logged; the save itself is
			// not stopped.
			if (LicenceExists())
			{
				foreach (var savedHandler in _savedHandlers)
				{
					try
					{
						savedHandler.OnSaved(entity);
					}
					catch (Exception ex)
					{
						// The exception is swallowed after logging its message and stack trace, so
						// the remaining handlers still run.
						_logger.Error(ex.Message + " Stacktrace: " + ex.StackTrace );
					}
				}
			}
			else
			{
				_logger.Error("Нет лицензий на продукт TaskControl");
			}
		}

		public void OnSaving(Entity entity)
		{
			if (LicenceExists())
			{
				foreach (var savingHandler in _savingHandlers)
				{
					try
					{
						savingHandler.OnSaving(entity);
					}
					catch (Exception ex)
					{
						_logger.Error(ex.Message + " Stacktrace: " + ex.StackTrace);
					}
				}
			}
			else
			{
				_logger.Error("Нет лицензий на продукт TaskControl");
			}
		}

		public void OnInserting(Entity entity)
		{
			if (LicenceExists())
			{
				foreach (var insertingHandler in _insertingHandlers)
				{
					try
					{
						insertingHandler.OnInserting(entity);
					}
					catch (Exception ex)
					{
						_logger.Error(ex.Message + " Stacktrace: " + ex.StackTrace);
					}
				}
			}
			else
			{
				_logger.Error("Нет лицензий на продукт TaskControl");
			}
		}
	}
}
