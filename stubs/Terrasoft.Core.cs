// Stand-in for the host CRM platform's API (Terrasoft.Core): connections, users, licence check and
// record rights over one in-memory store of tables. Not the platform itself.
using System;
using System.Collections.Generic;
using Terrasoft.Common;
using Terrasoft.Core.Configuration;
using Terrasoft.Core.Entities;

namespace Terrasoft.Core
{
	/// <summary>
	/// The application: one store of tables (name -> rows of column name -> value), the entity
	/// schemas, the resources and the system user's connection.
	/// </summary>
	public class AppConnection
	{
		private readonly Dictionary<string, List<Dictionary<string, object>>> _tables = new Dictionary<string, List<Dictionary<string, object>>>();

		internal AppConnection()
		{
			EntitySchemaManager = new EntitySchemaManager();
			Workspace = new Workspace();
			SystemUserConnection = new UserConnection(new SysUserInfo { Id = Guid.NewGuid() }, this);
		}

		public UserConnection SystemUserConnection { get; }

		internal EntitySchemaManager EntitySchemaManager { get; }

		internal Workspace Workspace { get; }

		internal List<Dictionary<string, object>> Table(string name)
		{
			if (!_tables.TryGetValue(name, out var rows))
			{
				_tables[name] = rows = new List<Dictionary<string, object>>();
			}
			return rows;
		}

		internal static T ToValue<T>(object value)
		{
			return value == null ? default(T) : value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
		}
	}

	/// <summary>
	/// A user's session on the application; a new one starts a new application with an empty store.
	/// </summary>
	public class UserConnection
	{
		public UserConnection(SysUserInfo currentUser) : this(currentUser, null)
		{
		}

		internal UserConnection(SysUserInfo currentUser, AppConnection appConnection)
		{
			CurrentUser = currentUser;
			AppConnection = appConnection ?? new AppConnection();
			DBSecurityEngine = new DBSecurityEngine(AppConnection);
		}

		public AppConnection AppConnection { get; }

		public SysUserInfo CurrentUser { get; }

		public Workspace Workspace => AppConnection.Workspace;

		public EntitySchemaManager EntitySchemaManager => AppConnection.EntitySchemaManager;

		public DBSecurityEngine DBSecurityEngine { get; }
	}

	/// <summary>
	/// The signed-in user.
	/// </summary>
	public class SysUserInfo : SysAdminUnit
	{
		public DateTime GetCurrentDateTime()
		{
			return DateTime.Now;
		}
	}

	/// <summary>
	/// The workspace's resources.
	/// </summary>
	public class Workspace
	{
		public ResourceStorage ResourceStorage { get; } = new ResourceStorage();
	}

	/// <summary>
	/// Record rights: each grant is one row of the table "Sys" + schema name + "Right".
	/// </summary>
	public class DBSecurityEngine
	{
		private readonly AppConnection _appConnection;

		internal DBSecurityEngine(AppConnection appConnection)
		{
			_appConnection = appConnection;
		}

		public void SetEntitySchemaRecordRightLevel(Guid adminUnitId, string schemaName, Guid recordId,
			EntitySchemaRecordRightOperation operation, EntitySchemaRecordRightLevel rightLevel, bool useDenyRecordRights)
		{
			_appConnection.Table("Sys" + schemaName + "Right").Add(new Dictionary<string, object>
			{
				["Id"] = Guid.NewGuid(),
				["SysAdminUnitId"] = adminUnitId,
				["RecordId"] = recordId,
				["Operation"] = operation,
				["RightLevel"] = rightLevel
			});
		}
	}

	/// <summary>
	/// The licence check. This stand-in has no licences: it refuses every user and operation.
	/// </summary>
	public class LicHelper
	{
		public LicHelper(UserConnection userConnection)
		{
		}

		public bool GetUserHasOperationLicense(Guid userId, string operationCode)
		{
			return false;
		}
	}
}

namespace Terrasoft.Core.Configuration
{
	/// <summary>
	/// A user or group, with the contact of a user.
	/// </summary>
	public class SysAdminUnit
	{
		public Guid Id { get; set; }

		public Guid ContactId { get; set; }
	}
}
