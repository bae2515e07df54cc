// Stand-in for the host CRM platform's API (Terrasoft.Core.Entities): schemas read from the
// package's Schemas.json, entities stored as rows of the table named after their schema, and
// queries over those rows. Not the platform itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Terrasoft.Core.Entities
{
	/// <summary>
	/// The entity schemas of Schemas.json: per schema, its plain columns and its lookup columns.
	/// </summary>
	public class EntitySchemaManager
	{
		private readonly Dictionary<string, EntitySchema> _schemas = new Dictionary<string, EntitySchema>();

		internal EntitySchemaManager()
		{
			var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schemas.json"));
			foreach (var schema in JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(json))
			{
				var columns = new EntitySchemaColumnCollection();
				columns.AddRange(schema.Value["Columns"].Select(name => new EntitySchemaColumn(name, name)));
				columns.AddRange(schema.Value["Lookups"].Select(name => new EntitySchemaColumn(name, name + "Id")));
				_schemas[schema.Key] = new EntitySchema(schema.Key, columns);
			}
		}

		public EntitySchema GetInstanceByName(string name)
		{
			return _schemas[name];
		}

		public EntitySchema FindInstanceByName(string name)
		{
			return _schemas.GetValueOrDefault(name);
		}
	}

	/// <summary>
	/// A schema: its name, which is also its table's, and its columns.
	/// </summary>
	public class EntitySchema
	{
		internal EntitySchema(string name, EntitySchemaColumnCollection columns)
		{
			Name = name;
			Columns = columns;
		}

		public string Name { get; }

		public EntitySchemaColumnCollection Columns { get; }

		public Entity CreateEntity(UserConnection userConnection)
		{
			return new Entity(this, userConnection, new Dictionary<string, object>());
		}
	}

	/// <summary>
	/// A column; a lookup's value is stored under its name + "Id".
	/// </summary>
	public class EntitySchemaColumn
	{
		internal EntitySchemaColumn(string name, string columnValueName)
		{
			Name = name;
			ColumnValueName = columnValueName;
		}

		public string Name { get; }

		public string ColumnValueName { get; }
	}

	/// <summary>
	/// A schema's columns.
	/// </summary>
	public class EntitySchemaColumnCollection : List<EntitySchemaColumn>
	{
		public EntitySchemaColumn FindByName(string name)
		{
			return Find(column => column.Name == name);
		}
	}

	/// <summary>
	/// A record: its current values and its values as last loaded or saved.
	/// </summary>
	public class Entity
	{
		private Dictionary<string, object> _values;
		private Dictionary<string, object> _oldValues;

		internal Entity(EntitySchema schema, UserConnection userConnection, Dictionary<string, object> row)
		{
			Schema = schema;
			UserConnection = userConnection;
			_values = new Dictionary<string, object>(row);
			_oldValues = new Dictionary<string, object>(row);
		}

		public EntitySchema Schema { get; }

		public UserConnection UserConnection { get; }

		public bool UseAdminRights { get; set; }

		public Guid PrimaryColumnValue => GetTypedColumnValue<Guid>("Id");

		internal EntityCollection Collection { get; set; }

		public T GetTypedColumnValue<T>(string valueName)
		{
			return AppConnection.ToValue<T>(_values.GetValueOrDefault(valueName));
		}

		public T GetTypedOldColumnValue<T>(string valueName)
		{
			return AppConnection.ToValue<T>(_oldValues.GetValueOrDefault(valueName));
		}

		public void SetColumnValue(string valueName, object value)
		{
			_values[valueName] = value;
		}

		public void SetDefColumnValues()
		{
			_values["Id"] = Guid.NewGuid();
		}

		public bool Save(bool validateRequired, bool updateModifiedOn)
		{
			var table = UserConnection.AppConnection.Table(Schema.Name);
			var row = table.Find(IsOwnRow);
			if (row == null)
			{
				table.Add(row = new Dictionary<string, object>());
			}
			foreach (var value in _values)
			{
				row[value.Key] = value.Value;
			}
			_oldValues = new Dictionary<string, object>(_values);
			return true;
		}

		public bool Delete()
		{
			UserConnection.AppConnection.Table(Schema.Name).RemoveAll(IsOwnRow);
			Collection?.Remove(this);
			return true;
		}

		private bool IsOwnRow(Dictionary<string, object> row)
		{
			return Equals(row.GetValueOrDefault("Id"), PrimaryColumnValue);
		}
	}

	/// <summary>
	/// The entities a query read.
	/// </summary>
	public class EntityCollection : List<Entity>
	{
	}

	/// <summary>
	/// How a filter compares a column with its value.
	/// </summary>
	public enum FilterComparisonType
	{
		Equal,
		NotEqual
	}

	/// <summary>
	/// A filter on one column's value.
	/// </summary>
	public class EntitySchemaQueryFilter
	{
		private readonly FilterComparisonType _comparisonType;
		private readonly string _valueName;
		private readonly object _value;

		internal EntitySchemaQueryFilter(FilterComparisonType comparisonType, string valueName, object value)
		{
			_comparisonType = comparisonType;
			_valueName = valueName;
			_value = value;
		}

		internal bool Matches(Dictionary<string, object> row)
		{
			return Equals(row.GetValueOrDefault(_valueName), _value) == (_comparisonType == FilterComparisonType.Equal);
		}
	}

	/// <summary>
	/// Reads entities of one schema whose rows pass all filters; every column is always read. Without
	/// admin rights, a record that has rights rows is read only by a user granted Read on it (groups
	/// are not modelled).
	/// </summary>
	public class EntitySchemaQuery
	{
		private readonly EntitySchema _rootSchema;

		public EntitySchemaQuery(EntitySchemaManager entitySchemaManager, string sourceSchemaName)
			: this(entitySchemaManager.GetInstanceByName(sourceSchemaName))
		{
		}

		public EntitySchemaQuery(EntitySchema rootSchema)
		{
			_rootSchema = rootSchema;
		}

		public bool UseAdminRights { get; set; } = true;

		public bool IgnoreDisplayValues { get; set; }

		public List<EntitySchemaQueryFilter> Filters { get; } = new List<EntitySchemaQueryFilter>();

		public void AddAllSchemaColumns(bool skipSystemColumns)
		{
		}

		public EntitySchemaQueryFilter CreateFilterWithParameters(FilterComparisonType comparisonType, string columnName, object value)
		{
			return new EntitySchemaQueryFilter(comparisonType, _rootSchema.Columns.FindByName(columnName).ColumnValueName, value);
		}

		public EntityCollection GetEntityCollection(UserConnection userConnection)
		{
			var collection = new EntityCollection();
			foreach (var row in userConnection.AppConnection.Table(_rootSchema.Name).Where(row => Filters.All(filter => filter.Matches(row)) && (UseAdminRights || CanRead(userConnection, row))))
			{
				collection.Add(new Entity(_rootSchema, userConnection, row) { Collection = collection });
			}
			return collection;
		}

		public Entity GetEntity(UserConnection userConnection, object primaryColumnValue)
		{
			return GetEntityCollection(userConnection).FirstOrDefault(entity => Equals(entity.PrimaryColumnValue, primaryColumnValue));
		}

		private bool CanRead(UserConnection userConnection, Dictionary<string, object> row)
		{
			var rights = userConnection.AppConnection.Table("Sys" + _rootSchema.Name + "Right").Where(right => Equals(right["RecordId"], row["Id"])).ToList();
			return rights.Count == 0 || rights.Any(right => Equals(right["SysAdminUnitId"], userConnection.CurrentUser.Id)
				&& Equals(right["Operation"], EntitySchemaRecordRightOperation.Read));
		}
	}

	/// <summary>
	/// The operations a record right covers.
	/// </summary>
	public enum EntitySchemaRecordRightOperation
	{
		Read,
		Edit
	}

	/// <summary>
	/// The level of a record right.
	/// </summary>
	public enum EntitySchemaRecordRightLevel
	{
		AllowAndGrant
	}
}
