/*
 * Opens a connection through IDBContext for each call, runs the given query with Dapper, and
 * disposes the connection when the method returns.
 */
using Dapper;
using belbeDor.ELedger.Socket.Common.Entities;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Common.Shared;

namespace belbeDor.ELedger.Socket.Common.Repositories
{
	public class LedgerRepostiory : ILedgerRepository
	{
		private readonly IDBContext context;

		public LedgerRepostiory(IDBContext context)
		{
			this.context = context;
		}

		public async Task<DatabaseModel> GetDatabase(string connectionString, string query)
		{
			using var connection = context.CreateConnection(connectionString);
			// If the query returns no rows, the result is null. If it returns several, only the
			// first is mapped.
			return await connection.QueryFirstOrDefaultAsync<DatabaseModel>(query);
		}

		public async Task<List<LedgerLine>> GetModel(string connectionString, string query)
		{
			using var connection = context.CreateConnection(connectionString);
			// Returns an empty list, not null, when no rows match.
			return (await connection.QueryAsync<LedgerLine>(query)).ToList();
		}
	}
}
