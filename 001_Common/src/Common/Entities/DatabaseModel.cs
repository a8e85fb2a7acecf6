/*
 * Holds one value, DatabaseName, read by GetDatabase from the first row of a query.
 */
namespace belbeDor.ELedger.Socket.Common.Entities
{
    public class DatabaseModel
    {
        public string DatabaseName { get; set; }
    }
}
