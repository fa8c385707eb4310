// Stand-in for the Data Access Application Block's SqlHelper, which no registry serves: the
// overloads the components call, with the block's behaviour. A connection that is handed in is
// opened if it is closed and closed again only when it was opened here, except by ExecuteReader,
// which leaves it open; a connection-string overload opens its own connection and closes it (for a
// reader, when the reader is closed). ExecuteNonQuery gives the number of rows affected and
// ExecuteDataset a DataSet whose Tables[0] holds the rows (only the columns when there are none).
using System;
using System.Data;
using System.Data.SqlClient;
using Mono.Data.Sqlite;

namespace Microsoft.ApplicationBlocks.Data
{
	public sealed class SqlHelper
	{
		private SqlHelper()
		{
		}

		private delegate object Execution(SqliteCommand command);

		private static object Execute(SqlConnection connection, SqlTransaction transaction, bool leaveOpen, CommandType commandType, string commandText, SqlParameter[] commandParameters, Execution execution)
		{
			bool mustClose = !connection.IsOpen;
			if (mustClose)
			{
				connection.Open();
			}
			try
			{
				using (SqliteCommand command = connection.CreateCommand(transaction, commandType, commandText, commandParameters))
				{
					return execution(command);
				}
			}
			catch (SqliteException e)
			{
				leaveOpen = false;
				throw new SqlException(e.Message, e);
			}
			finally
			{
				if (mustClose && !leaveOpen)
				{
					connection.Close();
				}
			}
		}

		public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return (int)Execute(connection, null, false, commandType, commandText, commandParameters, delegate(SqliteCommand command) { return command.ExecuteNonQuery(); });
		}

		public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return (int)Execute(transaction.Connection, transaction, true, commandType, commandText, commandParameters, delegate(SqliteCommand command) { return command.ExecuteNonQuery(); });
		}

		/// <summary>
		/// The first column of the first row: null when there is no row, DBNull.Value for NULL.
		/// </summary>
		public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return Execute(connection, null, false, commandType, commandText, commandParameters, delegate(SqliteCommand command)
			{
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					return reader.Read() ? SqlConnection.FromSqlite(reader.GetValue(0), reader.GetDataTypeName(0)) : null;
				}
			});
		}

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				return ExecuteScalar(connection, commandType, commandText, commandParameters);
			}
		}

		public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return (SqlDataReader)Execute(connection, null, true, commandType, commandText, commandParameters, delegate(SqliteCommand command) { return new SqlDataReader(command.ExecuteReader(), null); });
		}

		public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			SqlConnection connection = new SqlConnection(connectionString);
			return (SqlDataReader)Execute(connection, null, true, commandType, commandText, commandParameters, delegate(SqliteCommand command) { return new SqlDataReader(command.ExecuteReader(), connection); });
		}

		public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return (DataSet)Execute(connection, null, false, commandType, commandText, commandParameters, Fill);
		}

		public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			return (DataSet)Execute(transaction.Connection, transaction, true, commandType, commandText, commandParameters, Fill);
		}

		private static object Fill(SqliteCommand command)
		{
			DataSet dataSet = new DataSet();
			DataTable table = dataSet.Tables.Add("Table");
			using (SqlDataReader reader = new SqlDataReader(command.ExecuteReader(), null))
			{
				for (int i = 0; i < reader.FieldCount; i++)
				{
					table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
				}
				object[] values = new object[reader.FieldCount];
				while (reader.Read())
				{
					reader.GetValues(values);
					table.Rows.Add(values);
				}
			}
			return dataSet;
		}

		public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				return ExecuteDataset(connection, commandType, commandText, commandParameters);
			}
		}
	}
}
