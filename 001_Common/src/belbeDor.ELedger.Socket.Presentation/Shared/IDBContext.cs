/*
 * Opens a database connection for a given connection string. Program picks the implementation at
 * startup.
 */
using System.Data;

namespace belbeDor.ELedger.Socket.Common.Shared
{
	public interface IDBContext
	{
		IDbConnection CreateConnection(string ConnectionString);
	}
}
