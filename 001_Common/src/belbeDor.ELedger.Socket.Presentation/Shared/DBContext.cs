/*
 * Builds a new SQL Server connection object from the given connection string on each call.
 */
using System.Data;

namespace belbeDor.ELedger.Socket.Common.Shared
{
	public class DBContext : IDBContext
	{
		public System.Data.IDbConnection CreateConnection(string ConnectionString)
			=> new System.Data.SqlClient.SqlConnection(ConnectionString);
	}
}
