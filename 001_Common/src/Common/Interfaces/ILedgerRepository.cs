/*
 * Runs a caller-supplied SQL query on a caller-supplied connection string and maps the rows to
 * entities.
 */
using belbeDor.ELedger.Socket.Common.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace belbeDor.ELedger.Socket.Common.Interfaces
{
    public interface ILedgerRepository
    {
        Task<DatabaseModel> GetDatabase(string connectionString, string query);
        Task<List<LedgerLine>> GetModel(string connectionString, string query);
    }
}
