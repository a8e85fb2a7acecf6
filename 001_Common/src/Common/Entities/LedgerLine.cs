/*
 * One ledger row as GetModel returns it. Dapper fills each property from the query column of the
 * same name, matched without regard to case, so a query must alias its columns to these names. A
 * column the query does not return leaves its property at the default value.
 */
using System;

namespace belbeDor.ELedger.Socket.Common.Entities
{
    public class LedgerLine
    {
        public string LineNumber { get; set; }
        public string EnteredBy { get; set; }
        /// <summary>
        /// Not nullable, so a NULL from the database here cannot map to this property the way it
        /// can for the two nullable dates below.
        /// </summary>
        public DateTime EnteredDate { get; set; }
        public string EntryNumberCounter { get; set; }
        public string EntryNumber { get; set; }
        public string EntryComment { get; set; }
        public string MainAccountID { get; set; }
        public string MainAccountDescription { get; set; }
        public string SubAccountID { get; set; }
        public string SubAccountDescription { get; set; }
        public decimal Amount { get; set; }
        public string DebitCreditCode { get; set; }
        public string DocumentType { get; set; }
        public string DocumentTypeDescription { get; set; }
        public string DocumentNumber { get; set; }
        /// <summary>
        /// Nullable, so a NULL in the database stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public DateTime? DocumentDate { get; set; }
        public string PaymentMethod { get; set; }
        public string DetailComment { get; set; }
        public DateTime? PostingDate { get; set; }
        public string DocumentReferance { get; set; }
        public string TaxNumber { get; set; }
        public string BranchNumber { get; set; }
    }
}
