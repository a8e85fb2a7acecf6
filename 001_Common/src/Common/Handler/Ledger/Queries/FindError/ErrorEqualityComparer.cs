/*
 * Treats two Error objects as equal when their entry numbers and codes match, ignoring title and
 * description, so a list reduces to one error per entry and code.
 */
using System.Collections.Generic;
using belbeDor.ELedger.Socket.Common.Exceptions;

namespace belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.FindError
{
    public class ErrorEqualityComparer : IEqualityComparer<Error>
    {
        public bool Equals(Error x, Error y)
        {
            return x.EntryNumber == y.EntryNumber && x.Code == y.Code;
        }

        public int GetHashCode(Error obj)
        {
            return obj.EntryNumber.GetHashCode() ^ obj.Code.GetHashCode();
        }
    }
}
