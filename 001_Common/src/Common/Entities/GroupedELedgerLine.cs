/*
 * Holds ledger lines gathered under one entry number and entered date, with no logic.
 */
using System;
using System.Collections.Generic;

namespace belbeDor.ELedger.Socket.Common.Entities
{
    public class GroupedELedgerLine
    {
        public string EntryNumber { get; set; }
        public DateTime EnteredDate { get; set; }
        public List<LedgerLine> Entries { get; set; }
    }
}
