// Stand-in for the host CRM platform's API (Terrasoft.Core.DB): Select, Insert and Update built
// fluently and run on the application's in-memory tables. Not the platform itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Terrasoft.Core.DB
{
	/// <summary>
	/// A value passed to a query.
	/// </summary>
	public class QueryParameter
	{
		internal QueryParameter(object value)
		{
			Value = value;
		}

		internal object Value { get; }
	}

	/// <summary>
	/// Makes query parameters.
	/// </summary>
	public static class Column
	{
		public static QueryParameter Parameter(object value)
		{
			return new QueryParameter(value);
		}
	}

	/// <summary>
	/// A selected column, or the count of its non-empty values.
	/// </summary>
	public class QueryColumnExpression
	{
		internal QueryColumnExpression(string alias, string name, bool isCount)
		{
			Alias = alias;
			Name = name;
			IsCount = isCount;
		}

		internal string Alias { get; }

		internal string Name { get; }

		internal bool IsCount { get; }
	}

	/// <summary>
	/// Aggregate functions.
	/// </summary>
	public static class Func
	{
		public static QueryColumnExpression Count(string columnName)
		{
			return new QueryColumnExpression(null, columnName, true);
		}
	}

	/// <summary>
	/// The conditions of a query: Where or And names a column, the comparison after it completes
	/// the condition. All conditions must hold.
	/// </summary>
	public abstract class Query<TQuery> where TQuery : Query<TQuery>
	{
		private readonly List<Func<Func<string, string, object>, bool>> _conditions = new List<Func<Func<string, string, object>, bool>>();
		private string _leftAlias;
		private string _leftName;

		protected Query(UserConnection userConnection)
		{
			UserConnection = userConnection;
		}

		protected UserConnection UserConnection { get; }

		public TQuery Where(string name)
		{
			return Where(null, name);
		}

		public TQuery Where(string alias, string name)
		{
			_leftAlias = alias;
			_leftName = name;
			return (TQuery)this;
		}

		public TQuery And(string name)
		{
			return Where(null, name);
		}

		public TQuery And(string alias, string name)
		{
			return Where(alias, name);
		}

		public TQuery IsEqual(QueryParameter parameter)
		{
			return AddCondition((left, column) => Equals(left, parameter.Value));
		}

		public TQuery IsEqual(string alias, string name)
		{
			return AddCondition((left, column) => left != null && Equals(left, column(alias, name)));
		}

		public TQuery IsNull()
		{
			return AddCondition((left, column) => left == null);
		}

		public TQuery IsGreaterOrEqual(QueryParameter parameter)
		{
			return AddCondition((left, column) => left != null && Comparer.Default.Compare(left, parameter.Value) >= 0);
		}

		public TQuery IsLessOrEqual(QueryParameter parameter)
		{
			return AddCondition((left, column) => left != null && Comparer.Default.Compare(left, parameter.Value) <= 0);
		}

		protected bool Matches(Func<string, string, object> column)
		{
			return _conditions.All(condition => condition(column));
		}

		private TQuery AddCondition(Func<object, Func<string, string, object>, bool> test)
		{
			string alias = _leftAlias, name = _leftName;
			_conditions.Add(column => test(column(alias, name), column));
			return (TQuery)this;
		}
	}

	/// <summary>
	/// Reads one value: the first column of the first matching row, or the count of the matching
	/// rows' values. Joined tables are matched on their On conditions.
	/// </summary>
	public class Select : Query<Select>
	{
		private readonly List<QueryColumnExpression> _columns = new List<QueryColumnExpression>();
		private readonly List<(string Table, string Alias)> _sources = new List<(string Table, string Alias)>();
		private int _top = int.MaxValue;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		public Select Column(string name)
		{
			return Column(null, name);
		}

		public Select Column(string alias, string name)
		{
			return Column(new QueryColumnExpression(alias, name, false));
		}

		public Select Column(QueryColumnExpression column)
		{
			_columns.Add(column);
			return this;
		}

		public Select From(string table)
		{
			_sources.Add((table, table));
			return this;
		}

		public Select InnerJoin(string table)
		{
			return From(table);
		}

		public Select As(string alias)
		{
			_sources[_sources.Count - 1] = (_sources[_sources.Count - 1].Table, alias);
			return this;
		}

		public Select On(string alias, string name)
		{
			return Where(alias, name);
		}

		public Select Top(int count)
		{
			_top = count;
			return this;
		}

		/// <summary>
		/// The store has no locks, so the hint changes nothing.
		/// </summary>
		public Select SpecifyNoLockHints(bool value)
		{
			return this;
		}

		public T ExecuteScalar<T>()
		{
			IEnumerable<Dictionary<string, Dictionary<string, object>>> rows = new[] { new Dictionary<string, Dictionary<string, object>>() };
			foreach (var source in _sources)
			{
				var table = UserConnection.AppConnection.Table(source.Table);
				rows = rows.SelectMany(joined => table.Select(row => new Dictionary<string, Dictionary<string, object>>(joined) { [source.Alias] = row }));
			}
			var matching = rows.Where(joined => Matches((alias, name) => Value(joined, alias, name))).Take(_top).ToList();
			var column = _columns[0];
			object value = column.IsCount
				? matching.Count(joined => Value(joined, column.Alias, column.Name) != null)
				: matching.Select(joined => Value(joined, column.Alias, column.Name)).FirstOrDefault();
			return AppConnection.ToValue<T>(value);
		}

		private object Value(Dictionary<string, Dictionary<string, object>> joined, string alias, string name)
		{
			return joined[alias ?? _sources[0].Alias].GetValueOrDefault(name);
		}
	}

	/// <summary>
	/// Adds one row to a table; like the host's tables, a row without an Id gets a new one.
	/// </summary>
	public class Insert
	{
		private readonly UserConnection _userConnection;
		private readonly Dictionary<string, object> _row = new Dictionary<string, object> { ["Id"] = Guid.NewGuid() };
		private string _table;

		public Insert(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public Insert Into(string table)
		{
			_table = table;
			return this;
		}

		public Insert Set(string name, QueryParameter parameter)
		{
			_row[name] = parameter.Value;
			return this;
		}

		public int Execute()
		{
			_userConnection.AppConnection.Table(_table).Add(new Dictionary<string, object>(_row));
			return 1;
		}
	}

	/// <summary>
	/// Sets columns of the matching rows of a table.
	/// </summary>
	public class Update : Query<Update>
	{
		private readonly string _table;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public Update(UserConnection userConnection, string table) : base(userConnection)
		{
			_table = table;
		}

		public Update Set(string name, QueryParameter parameter)
		{
			_values[name] = parameter.Value;
			return this;
		}

		public int Execute()
		{
			var rows = UserConnection.AppConnection.Table(_table).Where(row => Matches((alias, name) => row.GetValueOrDefault(name))).ToList();
			foreach (var row in rows)
			{
				foreach (var value in _values)
				{
					row[value.Key] = value.Value;
				}
			}
			return rows.Count;
		}
	}
}
