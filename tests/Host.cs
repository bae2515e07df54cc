using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;
using Terrasoft.Core.Entities;

namespace ActivityProcessing.Tests
{
	/// <summary>
	/// Connects to the stand-in host with a fresh store and writes and reads its records.
	/// </summary>
	internal static class Host
	{
		public static UserConnection Connect()
		{
			return new UserConnection(new SysUserInfo { Id = Guid.NewGuid(), ContactId = Guid.NewGuid() });
		}

		/// <summary>
		/// A new, unsaved task with the given column values.
		/// </summary>
		public static Entity NewTask(UserConnection userConnection, params (string Name, object Value)[] values)
		{
			var task = userConnection.EntitySchemaManager.GetInstanceByName("Activity").CreateEntity(userConnection);
			task.SetDefColumnValues();
			task.SetColumnValue("TypeId", Constants.ActivityType.Task);
			foreach (var (name, value) in values)
			{
				task.SetColumnValue(name, value);
			}
			return task;
		}

		/// <summary>
		/// A stored task, whose old values are the given ones.
		/// </summary>
		public static Entity Task(UserConnection userConnection, params (string Name, object Value)[] values)
		{
			var task = NewTask(userConnection, values);
			task.Save(false, true);
			return task;
		}

		public static void Insert(UserConnection userConnection, string table, params (string Name, object Value)[] values)
		{
			var insert = new Insert(userConnection).Into(table);
			foreach (var (name, value) in values)
			{
				insert.Set(name, Column.Parameter(value));
			}
			insert.Execute();
		}

		/// <summary>
		/// A select on the rows of the table where every given column has the given value.
		/// </summary>
		public static Select Query(UserConnection userConnection, string table, params (string Name, object Value)[] where)
		{
			var select = new Select(userConnection).From(table);
			foreach (var (name, value) in where)
			{
				select.Where(name).IsEqual(Column.Parameter(value));
			}
			return select;
		}

		public static int Count(UserConnection userConnection, string table, params (string Name, object Value)[] where)
		{
			return Query(userConnection, table, where).Column(Func.Count("Id")).ExecuteScalar<int>();
		}

		public static T Stored<T>(UserConnection userConnection, Entity entity, string column)
		{
			return Query(userConnection, entity.Schema.Name, ("Id", entity.PrimaryColumnValue)).Column(column).ExecuteScalar<T>();
		}

		public static EntityCollection Remindings(UserConnection userConnection, Guid activityId)
		{
			var query = new EntitySchemaQuery(userConnection.EntitySchemaManager, "Reminding");
			query.Filters.Add(query.CreateFilterWithParameters(FilterComparisonType.Equal, "SubjectId", activityId));
			return query.GetEntityCollection(userConnection);
		}
	}
}
