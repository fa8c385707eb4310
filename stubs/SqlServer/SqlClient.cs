// Stand-in for SQL Server's client (System.Data.SqlClient), which has no server to reach here.
// Only the members the components call. Each Database= of a connection string is one SQLite file,
// <Database>.db, in the folder named by the environment variable SQLSERVER_DATABASES (the current
// folder when unset), reached through Mono.Data.Sqlite. Values come back as SQL Server gives them:
// integers as Int32, bit as Boolean, datetime as DateTime, binary as byte[]; parameter names match
// without regard to case; ISNULL, LEFT and LEN work; errors surface as SqlException. These files
// are compiled into the product's assembly, where they win over Mono's own System.Data.SqlClient.
using System.Collections;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
	public sealed class SqlConnection : IDisposable
	{
		private string m_sConnectString;
		private SqliteConnection m_Connection;

		static SqlConnection()
		{
			SqliteFunction.RegisterFunction(typeof(LenFunction));
			SqliteFunction.RegisterFunction(typeof(LeftFunction));
		}

		public SqlConnection(string connectionString)
		{
			m_sConnectString = connectionString;
		}

		internal bool IsOpen
		{
			get { return m_Connection != null && m_Connection.State == ConnectionState.Open; }
		}

		public void Open()
		{
			Match database = Regex.Match(m_sConnectString, @"(?:^|;)\s*(?:Database|Initial Catalog)\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
			string folder = Environment.GetEnvironmentVariable("SQLSERVER_DATABASES");
			string file = Path.Combine(String.IsNullOrEmpty(folder) ? Environment.CurrentDirectory : folder, database.Groups[1].Value.Trim() + ".db");
			try
			{
				m_Connection = new SqliteConnection("Data Source=" + file + ";FailIfMissing=True;Default Timeout=30");
				m_Connection.Open();
			}
			catch (Exception e)
			{
				m_Connection = null;
				throw new SqlException("Cannot open database \"" + database.Groups[1].Value + "\" (" + file + "). " + e.Message, e);
			}
		}

		public void Close()
		{
			if (m_Connection != null)
			{
				m_Connection.Close();
				m_Connection = null;
			}
		}

		public void Dispose()
		{
			Close();
		}

		public SqlTransaction BeginTransaction()
		{
			return new SqlTransaction(this, m_Connection.BeginTransaction());
		}

		/// <summary>
		/// Serializable begins SQLite's IMMEDIATE transaction, which keeps other writers out until
		/// it ends, as SQL Server's range locks do.
		/// </summary>
		public SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			return new SqlTransaction(this, m_Connection.BeginTransaction(isolationLevel));
		}

		/// <summary>
		/// Makes the command for one statement: T-SQL's ISNULL and LEFT become SQLite's IFNULL and
		/// the LEFT function registered here, and each @name of the text takes the value of the
		/// parameter of that name, in any case (unreferenced parameters are left out, null is NULL).
		/// A stored procedure is the statement stored under its name in StoredProcedures.
		/// </summary>
		internal SqliteCommand CreateCommand(SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			if (commandType == CommandType.StoredProcedure)
			{
				using (SqliteCommand lookup = new SqliteCommand("SELECT Body FROM StoredProcedures WHERE Name = @name", m_Connection))
				{
					lookup.Parameters.Add(new SqliteParameter("@name", commandText));
					object body = lookup.ExecuteScalar();
					if (body == null)
					{
						throw new SqlException("Could not find stored procedure '" + commandText + "'.", null);
					}
					commandText = (string)body;
				}
			}
			commandText = Regex.Replace(commandText, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
			commandText = Regex.Replace(commandText, @"\bLEFT\s*\(", "SQLLEFT(", RegexOptions.IgnoreCase);
			SqliteCommand command = new SqliteCommand(commandText, m_Connection);
			if (transaction != null)
			{
				command.Transaction = transaction.Transaction;
			}
			Hashtable bound = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (Match name in Regex.Matches(commandText, @"@\w+"))
			{
				if (bound.Contains(name.Value) || commandParameters == null)
				{
					continue;
				}
				foreach (SqlParameter parameter in commandParameters)
				{
					if (parameter != null && String.Equals(parameter.ParameterName, name.Value, StringComparison.OrdinalIgnoreCase))
					{
						command.Parameters.Add(new SqliteParameter(name.Value, parameter.SqliteValue));
						bound[name.Value] = parameter;
						break;
					}
				}
			}
			return command;
		}

		/// <summary>
		/// The value of a column as SQL Server gives it, from the column's declared type (an
		/// expression such as COUNT(*) or MIN(...) gives an integer as Int32).
		/// </summary>
		internal static object FromSqlite(object value, string declaredType)
		{
			if (value == null || value is DBNull)
			{
				return DBNull.Value;
			}
			Type type = ClrType(declaredType);
			if (type == typeof(bool) || type == typeof(int))
			{
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			if (type == typeof(DateTime) && value is string)
			{
				return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
			}
			return value is long ? (object)Convert.ToInt32(value) : value;
		}

		internal static Type ClrType(string declaredType)
		{
			string type = (declaredType ?? "").ToUpperInvariant();
			if (type == "BIT")
			{
				return typeof(bool);
			}
			if (type.Contains("INT"))
			{
				return typeof(int);
			}
			if (type.Contains("DATE") || type.Contains("TIME"))
			{
				return typeof(DateTime);
			}
			if (type.Contains("BINARY") || type.Contains("BLOB"))
			{
				return typeof(byte[]);
			}
			return typeof(string);
		}

		[SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
		private class LenFunction : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				return args[0] is DBNull ? args[0] : Convert.ToString(args[0], CultureInfo.InvariantCulture).TrimEnd(' ').Length;
			}
		}

		[SqliteFunction(Name = "SQLLEFT", Arguments = 2, FuncType = FunctionType.Scalar)]
		private class LeftFunction : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				if (args[0] is DBNull || args[1] is DBNull)
				{
					return DBNull.Value;
				}
				string text = Convert.ToString(args[0], CultureInfo.InvariantCulture);
				return text.Substring(0, Math.Min(text.Length, Math.Max(0, Convert.ToInt32(args[1]))));
			}
		}
	}

	public sealed class SqlParameter
	{
		private string m_sName;
		private object m_Value;

		public SqlParameter(string parameterName, object value)
		{
			m_sName = parameterName;
			m_Value = value;
		}

		public string ParameterName
		{
			get { return m_sName; }
		}

		internal object SqliteValue
		{
			get
			{
				if (m_Value is INullable && ((INullable)m_Value).IsNull)
				{
					return DBNull.Value;
				}
				if (m_Value is SqlInt32)
				{
					return ((SqlInt32)m_Value).Value;
				}
				return m_Value ?? DBNull.Value;
			}
		}
	}

	public sealed class SqlTransaction
	{
		private SqlConnection m_Connection;
		private SqliteTransaction m_Transaction;

		internal SqlTransaction(SqlConnection connection, SqliteTransaction transaction)
		{
			m_Connection = connection;
			m_Transaction = transaction;
		}

		internal SqlConnection Connection
		{
			get { return m_Connection; }
		}

		internal SqliteTransaction Transaction
		{
			get { return m_Transaction; }
		}

		public void Commit()
		{
			m_Transaction.Commit();
		}

		public void Rollback()
		{
			m_Transaction.Rollback();
		}
	}

	[Serializable]
	public sealed class SqlException : DbException
	{
		internal SqlException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// A reader over one statement's rows, with the values FromSqlite gives. Closing it closes
	/// the connection too when SqlHelper opened that connection for it.
	/// </summary>
	public sealed class SqlDataReader : DbDataReader
	{
		private SqliteDataReader m_Reader;
		private SqlConnection m_OwnConnection;

		internal SqlDataReader(SqliteDataReader reader, SqlConnection ownConnection)
		{
			m_Reader = reader;
			m_OwnConnection = ownConnection;
		}

		public override object GetValue(int i)
		{
			return SqlConnection.FromSqlite(m_Reader.GetValue(i), m_Reader.GetDataTypeName(i));
		}

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
			{
				values[i] = GetValue(i);
			}
			return count;
		}

		public override string GetString(int i)
		{
			object value = GetValue(i);
			if (value is DBNull)
			{
				throw new SqlNullValueException();
			}
			return (string)value;
		}

		public SqlString GetSqlString(int i)
		{
			object value = GetValue(i);
			return value is DBNull ? SqlString.Null : new SqlString((string)value);
		}

		public override int GetInt32(int i)
		{
			object value = GetValue(i);
			if (value is DBNull)
			{
				throw new SqlNullValueException();
			}
			return (int)value;
		}

		public override void Close()
		{
			m_Reader.Close();
			if (m_OwnConnection != null)
			{
				m_OwnConnection.Close();
			}
		}

		public override bool Read()
		{
			try
			{
				return m_Reader.Read();
			}
			catch (SqliteException e)
			{
				throw new SqlException(e.Message, e);
			}
		}

		public override Type GetFieldType(int i) { return SqlConnection.ClrType(m_Reader.GetDataTypeName(i)); }
		public override int FieldCount { get { return m_Reader.FieldCount; } }
		public override string GetName(int i) { return m_Reader.GetName(i); }
		public override string GetDataTypeName(int i) { return m_Reader.GetDataTypeName(i); }
		public override bool IsDBNull(int i) { return GetValue(i) is DBNull; }
		public override object this[int i] { get { return GetValue(i); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
		public override int GetOrdinal(string name) { return m_Reader.GetOrdinal(name); }
		public override bool GetBoolean(int i) { return (bool)GetValue(i); }
		public override byte GetByte(int i) { return Convert.ToByte(GetValue(i)); }
		public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length) { return m_Reader.GetBytes(i, fieldOffset, buffer, bufferOffset, length); }
		public override char GetChar(int i) { return m_Reader.GetChar(i); }
		public override long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length) { return m_Reader.GetChars(i, fieldOffset, buffer, bufferOffset, length); }
		public override DateTime GetDateTime(int i) { return (DateTime)GetValue(i); }
		public override decimal GetDecimal(int i) { return Convert.ToDecimal(GetValue(i)); }
		public override double GetDouble(int i) { return Convert.ToDouble(GetValue(i)); }
		public override float GetFloat(int i) { return Convert.ToSingle(GetValue(i)); }
		public override Guid GetGuid(int i) { return m_Reader.GetGuid(i); }
		public override short GetInt16(int i) { return Convert.ToInt16(GetValue(i)); }
		public override long GetInt64(int i) { return Convert.ToInt64(GetValue(i)); }
		public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
		public override DataTable GetSchemaTable() { return m_Reader.GetSchemaTable(); }
		public override bool NextResult() { return m_Reader.NextResult(); }
		public override int Depth { get { return m_Reader.Depth; } }
		public override bool HasRows { get { return m_Reader.HasRows; } }
		public override bool IsClosed { get { return m_Reader.IsClosed; } }
		public override int RecordsAffected { get { return m_Reader.RecordsAffected; } }
	}
}
