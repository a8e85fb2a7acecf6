/*
 * Carries one company's ledger request settings with no logic: tax and branch numbers, a
 * connection string, a date range, named queries held as Base64 strings, and key-value fields.
 */
using System;
using System.Collections.Generic;

namespace belbeDor.ELedger.Socket.Common.Entities
{
    public class CompanyErpSettingField
    {
        public List<LedgerQuery> LedgerQueryBase64 { get; set; }
        public string TaxNumber { get; set; }
        public string BranchNumber { get; set; }
        public string ConnectionString { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<CompanyErpSettingFieldResponse> fieldList { get; set; }
    }

    public class LedgerQuery
    {
        public string Name { get; set; }
        public string QueryBase64String { get; set; }
    }
}
