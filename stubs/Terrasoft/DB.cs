// Stand-in for the platform's Terrasoft.Core.DB: query builders that write real SQL for a SQLite file,
// in the order of the fluent calls, and the DBExecutor that runs it.
namespace Terrasoft.Core.DB
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using Microsoft.Data.Sqlite;
	using Terrasoft.Core.Entities;

	public class DBExecutor : IDisposable
	{
		private readonly SqliteConnection _connection;
		private SqliteTransaction _transaction;

		internal DBExecutor(string connectionString)
		{
			_connection = new SqliteConnection(connectionString);
			_connection.Open();
		}

		public int CommandTimeout { get; set; } = 30;

		public void StartTransaction() => _transaction = _connection.BeginTransaction();

		public void CommitTransaction()
		{
			_transaction.Commit();
			_transaction = null;
		}

		internal T Execute<T>(string sql, IList<object> parameters, Func<SqliteCommand, T> action)
		{
			lock (this) {
				var command = _connection.CreateCommand();
				command.CommandText = sql;
				command.CommandTimeout = CommandTimeout;
				command.Transaction = _transaction;
				for (var i = 0; i < parameters.Count; i++) {
					command.Parameters.AddWithValue("@P" + i, parameters[i] ?? DBNull.Value);
				}
				return action(command);
			}
		}

		internal void Close() => _connection.Dispose();

		public void Dispose()
		{
			lock (this) {
				_transaction?.Rollback();
				_transaction = null;
			}
		}
	}

	public class Hints
	{
		public static Hints NoLock { get; } = new Hints();
	}

	public class Column
	{
		private readonly Func<Query, string> _build;

		private Column(Func<Query, string> build) => _build = build;

		internal string Build(Query query) => _build(query);

		public static Column Parameter(object value) => new Column(query => query.AddParameter(value));

		public static Column Parameters(IEnumerable values) =>
			new Column(query => "(" + string.Join(", ", values.Cast<object>().Select(query.AddParameter)) + ")");

		public static Column Const(object value) => new Column(query => Convert.ToString(value, CultureInfo.InvariantCulture));

		internal static Column SourceColumn(string alias, string name) =>
			new Column(query => (alias == null ? "" : Query.Quote(alias) + ".") + Query.Quote(name));
	}

	public static class Func
	{
		public static Column Count(string columnName) => Column.Const($"COUNT({Query.Quote(columnName)})");
	}

	public abstract class Query
	{
		private bool _not;
		private bool _lastIsColumn;
		private bool _ordered;

		protected Query(UserConnection userConnection) => UserConnection = userConnection;

		protected UserConnection UserConnection { get; }
		protected string Table { get; set; }
		protected StringBuilder Body { get; } = new StringBuilder();
		protected List<string> Names { get; } = new List<string>();
		protected List<string> Columns { get; } = new List<string>();
		protected int TopCount { get; private set; }
		internal List<object> ParameterValues { get; } = new List<object>();
		public bool BuildParametersAsValue { get; set; }

		internal static string Quote(string name) => "\"" + name + "\"";

		internal string AddParameter(object value)
		{
			ParameterValues.Add(value);
			return "@P" + (ParameterValues.Count - 1);
		}

		protected internal abstract string GetSqlText();

		private Query Append(string text)
		{
			Body.Append(text);
			_lastIsColumn = false;
			return this;
		}

		private Query AddColumn(Column column)
		{
			Columns.Add(column.Build(this));
			_lastIsColumn = true;
			return this;
		}

		public Query Top(int count)
		{
			TopCount = count;
			return this;
		}

		public Query Column(string name) => AddColumn(DB.Column.SourceColumn(null, name));
		public Query Column(string alias, string name) => AddColumn(DB.Column.SourceColumn(alias, name));
		public Query Column(Column column) => AddColumn(column);

		public Query As(string alias)
		{
			if (_lastIsColumn) {
				Columns[Columns.Count - 1] += " AS " + Quote(alias);
				return this;
			}
			return Append(" AS " + Quote(alias));
		}

		public Query From(string tableName) => Append(" FROM " + Quote(tableName));
		public Query InnerJoin(string tableName) => Append(" INNER JOIN " + Quote(tableName));
		/// <summary>
		/// The hints are ignored in this stub, so no text is added to the SQL; the platform's query
		/// adds them as table hints instead.
		/// </summary>
		public Query WithHints(Hints hints) => this;
		public Query On(string alias, string name) => Append(" ON " + DB.Column.SourceColumn(alias, name).Build(this));
		public Query Where(string name) => Where(null, name);
		public Query Where(string alias, string name) => Append(" WHERE " + DB.Column.SourceColumn(alias, name).Build(this));
		public Query And(string name) => And(null, name);
		public Query And(string alias, string name) => Append(" AND " + DB.Column.SourceColumn(alias, name).Build(this));

		public Query Not()
		{
			_not = true;
			return this;
		}

		private Query Compare(string operation, string negated, string operand)
		{
			var text = (_not ? negated : operation) + operand;
			_not = false;
			return Append(text);
		}

		public Query IsNull() => Compare(" IS NULL", " IS NOT NULL", "");
		public Query IsEqual(Column column) => Compare(" = ", " <> ", column.Build(this));
		public Query IsEqual(string alias, string name) => IsEqual(DB.Column.SourceColumn(alias, name));
		public Query In(Column column) => Compare(" IN ", " NOT IN ", column.Build(this));

		public Query OrderByDesc(string name) => OrderByDesc(null, name);

		public Query OrderByDesc(string alias, string name)
		{
			var text = (_ordered ? ", " : " ORDER BY ") + DB.Column.SourceColumn(alias, name).Build(this) + " DESC";
			_ordered = true;
			return Append(text);
		}

		public Query Into(string tableName)
		{
			Table = tableName;
			return this;
		}

		public Query Set(string name, Column value)
		{
			Names.Add(name);
			Columns.Add(value.Build(this));
			return this;
		}

		public Query Set(params string[] names)
		{
			Names.AddRange(names);
			return this;
		}

		public Query FromSelect(Query select)
		{
			ParameterValues.AddRange(select.ParameterValues);
			return Append(" " + select.GetSqlText());
		}

		private T Execute<T>(DBExecutor dbExecutor, Func<SqliteCommand, T> action) =>
			dbExecutor.Execute(GetSqlText(), ParameterValues, action);

		public int Execute() => Execute(UserConnection.EnsureDBConnection());

		public int Execute(DBExecutor dbExecutor) => Execute(dbExecutor, command => command.ExecuteNonQuery());

		public IDataReader ExecuteReader(DBExecutor dbExecutor) => Execute(dbExecutor, command => command.ExecuteReader());

		public void ExecuteReader(Action<IDataReader> action) =>
			Execute(UserConnection.EnsureDBConnection(), command => {
				using (var reader = command.ExecuteReader()) {
					while (reader.Read()) {
						action(reader);
					}
				}
				return 0;
			});

		public T ExecuteScalar<T>() =>
			(T)Convert.ChangeType(Execute(UserConnection.EnsureDBConnection(), command => command.ExecuteScalar()), typeof(T));
	}

	public class Select : Query
	{
		public Select(UserConnection userConnection) : base(userConnection) { }

		protected internal override string GetSqlText() =>
			"SELECT " + string.Join(", ", Columns) + Body + (TopCount > 0 ? " LIMIT " + TopCount : "");
	}

	public class Update : Query
	{
		public Update(UserConnection userConnection, string tableName) : base(userConnection) => Table = tableName;

		protected internal override string GetSqlText() =>
			$"UPDATE {Quote(Table)} SET {string.Join(", ", Names.Select((name, i) => Quote(name) + " = " + Columns[i]))}{Body}";
	}

	public class Insert : Query
	{
		public Insert(UserConnection userConnection) : base(userConnection) { }

		protected internal override string GetSqlText() =>
			$"INSERT INTO {Quote(Table)} ({string.Join(", ", Names.Select(Quote))}) VALUES ({string.Join(", ", Columns)})";
	}

	public class InsertSelect : Query
	{
		public InsertSelect(UserConnection userConnection) : base(userConnection) { }

		protected internal override string GetSqlText() =>
			$"INSERT INTO {Quote(Table)} ({string.Join(", ", Names.Select(Quote))}){Body}";
	}

	/// <summary>SQLite has no stored procedures: reads the view of that name.</summary>
	public class StoredProcedure : Query
	{
		public StoredProcedure(UserConnection userConnection, string name) : base(userConnection) => Table = name;

		protected internal override string GetSqlText() => "SELECT * FROM " + Quote(Table);
	}

	public class DBMetaActionCollection : List<string>
	{
		public DBMetaActionCollection(UserConnection userConnection) => UserConnection = userConnection;

		public UserConnection UserConnection { get; }

		public void Execute() => ForEach(sql => UserConnection.EnsureDBConnection().Execute(sql, new object[0], command => command.ExecuteNonQuery()));
	}

	public class DBMetaScript
	{
		public void AddEntitySchemaSavingActions(DBMetaActionCollection actions, EntitySchema schema, bool saveReferences)
		{
			EntitySchema dbSchema = null;
			try {
				dbSchema = actions.UserConnection.EntitySchemaManager.GetInstanceByName(schema.Name);
			} catch (Common.ItemNotFoundException) {
				actions.Add($"CREATE TABLE {Query.Quote(schema.Name)} " +
					$"({string.Join(", ", schema.Columns.Select(c => Query.Quote(c.Name) + " " + c.DataValueType.Name))})");
			}
			foreach (var column in schema.Columns.Where(c => c.IsIndexed && dbSchema?.Columns.GetByName(c.Name).IsIndexed != true)) {
				actions.Add($"CREATE INDEX {Query.Quote("IX_" + schema.Name + "_" + column.Name)} ON {Query.Quote(schema.Name)} ({Query.Quote(column.Name)})");
			}
		}
	}
}
