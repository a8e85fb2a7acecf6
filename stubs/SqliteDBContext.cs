// Stand-in for the company's ERP database, a SQL Server, which can't run here: an IDBContext over
// SQLite (Microsoft.Data.Sqlite), whose connection string names a SQLite file. The service uses it in
// DBContext's place when the setting ErpDatabase is Sqlite; the SQL text comes in each request, written for SQLite.
using System.Data;
using Microsoft.Data.Sqlite;

namespace belbeDor.ELedger.Socket.Common.Shared
{
	public class SqliteDBContext : IDBContext
	{
		public IDbConnection CreateConnection(string ConnectionString) => new SqliteConnection(ConnectionString);
	}
}
