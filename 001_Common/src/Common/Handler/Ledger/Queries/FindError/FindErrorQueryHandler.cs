/*
 * Validates one month of ledger lines fetched by a caller-supplied SQL query and returns the rule
 * violations found. The handler decodes the Base64 query, inserts the month's date bounds and the
 * field tokens, runs it through LedgerRepostiory.GetModel, and groups the rows into entries by
 * entry number, entered date and counter. It then walks each entry line by line, applying per-line
 * checks and gathering totals and distinct document, type and payment values that are checked and
 * reset at the end of each entry. The expected entry counter and the running line number carry
 * across entries, so the outcome depends on the order of the groups. Errors are finally reduced to
 * one per entry number and code.
 */
using MediatR;
using belbeDor.ELedger.Socket.Common.Entities;
using belbeDor.ELedger.Socket.Common.Exceptions;
using belbeDor.ELedger.Socket.Common.Repositories;
using System.Text;
using belbeDor.ELedger.Socket.Entities;

namespace belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.FindError
{
    /// <summary>
    /// Request carrying the encoded query and connection string plus the period, fiscal year
    /// bounds, identity values and limits that each ledger line is checked against.
    /// </summary>
    public class FindErrorQuery : IRequest<List<belbeDor.ELedger.Socket.Common.Exceptions.Error>>
    {
        public string QueryBase64String { get; set; }
        public string ConnectionString { get; set; }
        public string Period { get; set; }
        public string Year { get; set; }
        public int ErpID { get; set; }
        public string TaxNumber { get; set; }
        public string BranchNumber { get; set; }
        public bool IsBranch { get; set; }
        /// <summary>
        /// Key/Value pairs; each Key's text is replaced by its Value in the decoded query, in list
        /// order.
        /// </summary>
        public List<CompanyErpSettingFieldResponse> fieldList { get; set; }
        public DateTime FiscalYearStart { get; set; }
        public DateTime FiscalYearEnd { get; set; }
        public bool PaymentMethodControl { get; set; }
        /// <summary>
        /// Largest number of lines one entry may have before it is reported with
        /// InvalidProductCount.
        /// </summary>
        public int LineCount { get; set; }
        public class FindErrorQueryHandler : IRequestHandler<FindErrorQuery, List<belbeDor.ELedger.Socket.Common.Exceptions.Error>>
        {
            private readonly LedgerRepostiory ledgerRepostiory;
            public FindErrorQueryHandler(LedgerRepostiory ledgerRepostiory)
            {
                this.ledgerRepostiory = ledgerRepostiory;
            }
            /// <summary>
            /// Builds and runs the query, then validates the rows; the list comes back empty only
            /// when rows exist and every check passes, since no rows at all yields
            /// InvalidEntryNumberCounter errors.
            /// </summary>
            public async Task<List<belbeDor.ELedger.Socket.Common.Exceptions.Error>> Handle(FindErrorQuery request, CancellationToken cancellationToken)
            {
                var bytes = Convert.FromBase64String(request.QueryBase64String);
                var query = Encoding.UTF8.GetString(bytes);
                // Year and Period must parse as integers; for Period "03" the start is the first
                // of month 3 at midnight and the end is one second before the first of month 4.
                DateTime startDate = new DateTime(Convert.ToInt32(request.Year), Convert.ToInt32(request.Period), 1, 0, 0, 0);
                DateTime endDate = startDate.AddMonths(1).AddSeconds(-1);
                // Only the date part is written, so @EndDate becomes the month's last day; both
                // values go into the text as quoted literals.
                query = query.Replace("@StartDate", "'" + startDate.ToString("yyyy-MM-dd") + "'").Replace("@EndDate", "'" + endDate.ToString("yyyy-MM-dd") + "'");


                foreach (var fd in request.fieldList)
                {
                    // Replacements run in sequence, so a later Key can match text inserted by an
                    // earlier Value.
                    query = query.Replace(fd.Key, fd.Value);
                }


                var data = await ledgerRepostiory.GetModel(request.ConnectionString, query);
                // Groups keep the order in which their key first appears in the result, and lines
                // inside a group are ordered with code "D" before "C", then by SubAccountID; that
                // order drives the LineNumber numbering below.
                var groupedData = data.GroupBy(x => new
                {
                    x.EntryNumber,
                    x.EnteredDate,
                    x.EntryNumberCounter
                }).Select(group => new GroupedELedgerLine
                {
                    EntryNumber = group.Key.EntryNumber,
                    EnteredDate = group.Key.EnteredDate,
                    Entries = group.OrderByDescending(entry => entry.DebitCreditCode).ThenBy(entry => entry.SubAccountID).ToList()
                }).ToList();

                // Per-entry accumulators, reset after each group; productCount is the exception
                // and keeps counting across all entries.
                decimal debitTotal = 0;
                decimal creditTotal = 0;
                int productCount = 0;
                int documentCount = 0;
                bool control = false;


                // Main account IDs whose lines need a payment method when PaymentMethodControl is
                // on; matching is by exact string.
                List<string> paymetMethodControlMainAccountID = new List<string>()
                {
                    "100",
                    "101",
                    "102",
                    "103",
                    "108",
                    "121",
                    "321"
                };
                // Only these exact, case-sensitive codes are accepted as debit/credit codes.
                List<string> debitCreditCodeList = new List<string>()
                {
                    "C",
                    "D"
                };

                var errors = new List<belbeDor.ELedger.Socket.Common.Exceptions.Error>();

                // Distinct values seen within the current entry; each list is cleared after that
                // entry's checks.
                List<string> controlDocumentNumbers = new List<string>();
                List<string> controlDocumentType = new List<string>();
                List<string> controlPaymentMethodType = new List<string>();

                // closingControl stays true only while the first group is processed;
                // entryNumberCounterControl turns off after the first order mismatch so that it is
                // reported once.
                bool closingControl = true;
                bool entryNumberCounterControl = true;


                #region EntryNumberCounterControl
                // With no rows the null-conditional gives null, TryParse fails and an error under
                // entry number "0000" is added; the parsed counter then stays 0.
                if (!int.TryParse(groupedData.LastOrDefault()?.Entries.First().EntryNumberCounter, out int lastEntryNumberCounter))
                {
                    errors.Add(CreateError.Create("0000", ErrorCodes.InvalidEntryNumberCounter));
                }
                // firstEntryNumberCounter serves as the counter expected for the current group and
                // is advanced after every group at the bottom of the loop.
                if (!int.TryParse(groupedData.FirstOrDefault()?.Entries.First().EntryNumberCounter, out int firstEntryNumberCounter))
                {
                    errors.Add(CreateError.Create("0000", ErrorCodes.InvalidEntryNumberCounter));
                }

                #endregion


                foreach (var entryGroup in groupedData)
                {
                    foreach (var line in entryGroup.Entries)
                    {
                        //FirstMonthFirstItemDescriptionControl
                        if ((line.EnteredDate.Month == request.FiscalYearStart.Month && closingControl) && (line.DetailComment != "Açılış Fişi" && line.DetailComment != "Açilis Fisi"))
                        {
                            // Raised for each line of the first group dated in the fiscal start
                            // month whose DetailComment is neither of the two opening spellings;
                            // only the month is compared, not the year.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidFirstMonthFirstItemDescription));
                        }

                        //LastMonthLastItemDescriptionControl
                        if (line.EnteredDate.Month == request.FiscalYearEnd.Month && entryGroup == groupedData.Last() && line.DetailComment != "Kapanış Fişi")
                        {
                            // Applies only to lines of the last group in the fiscal end month, and
                            // only one spelling of the closing comment is accepted.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidLastMonthLastItemDescription));
                        }

                        // BalanceControl
                        if (line.DebitCreditCode == "C")
                        {
                            creditTotal += line.Amount;
                        }
                        else
                        {
                            // Any code other than "C", including empty or unknown ones, counts as
                            // debit; such codes are flagged separately further down.
                            debitTotal += line.Amount;
                        }

                        //DocumentFiscalPeriodControl
                        if (line.EnteredDate.Year.ToString() != request.Year || line.EnteredDate.Month.ToString("D2") != request.Period)
                        {
                            // EnteredDate.Month is zero-padded for this comparison, so Period must
                            // be two digits such as "03"; a Period of "3" passes the date parsing
                            // above but flags every line here.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDocumentFiscalPeriod));

                        }

                        // EnteredDateFiscalYearRangeControl
                        if (!(line.EnteredDate >= request.FiscalYearStart && line.EnteredDate <= request.FiscalYearEnd))
                        {
                            // Both fiscal year bounds are inclusive.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.FistalYearDoesNotMatchEnteredDate));
                        }

                        //PaymentMethodControl
                        if(request.PaymentMethodControl)
                        {                          
                            if (paymetMethodControlMainAccountID.Contains(line.MainAccountID) && string.IsNullOrEmpty(line.PaymentMethod))
                            {
                                string period = request.Period;
                                string startDateMonthPeriod = request.FiscalYearStart.Month.ToString("D2");
                                string endDateMonthPeriod = request.FiscalYearEnd.Month.ToString("D2");
                                // Because firstEntryNumberCounter advances once per group, this
                                // exemption covers only the group expected to carry counter 1 in
                                // the fiscal start month, and the next one only the group whose
                                // expected counter equals the last group's, in the fiscal end
                                // month.
                                if (!(period == startDateMonthPeriod && firstEntryNumberCounter == 1))
                                {
                                    if (!(period == endDateMonthPeriod && lastEntryNumberCounter == firstEntryNumberCounter))
                                    {
                                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingPaymentMethod));
                                    }

                                }
                            }                            
                        }
                        
                        //TaxNumberControl
                        if (line.TaxNumber != request.TaxNumber)
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidTaxNumber));
                        }

                        ////BranchNumberControl
                        if (request.IsBranch && line.BranchNumber != request.BranchNumber)
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidBranchNumber));
                        }

                        //EnteredByControl
                        int enteredByLenght = !string.IsNullOrEmpty(line.EnteredBy) ? line.EnteredBy.Length : 0;
                        // A null or empty EnteredBy counts as length 0, so it is reported as
                        // missing.
                        if (enteredByLenght < 3)
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingEnteredBy));
                        }

                        //MainAccountID Control
                        int mainAccountIDLenght = !string.IsNullOrEmpty(line.MainAccountID) ? line.MainAccountID.Length : 0;
                        if (mainAccountIDLenght < 3)
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingMainAccountID));
                        }
                        int mainAccountIDResult;
                        // A three-character ID like "10A" passes the length check but fails here;
                        // the sub-account check below also needs MainAccountID to equal exactly
                        // the first three characters of SubAccountID, so a longer main ID never
                        // matches.
                        if (!int.TryParse(line.MainAccountID, out mainAccountIDResult))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidMainAccountIDFormat));
                        }

                        //DebitCreditCodeControl
                        if (string.IsNullOrEmpty(line.DebitCreditCode))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingDebitCreditCode));
                        }
                        else if (!debitCreditCodeList.Contains(line.DebitCreditCode))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDebitCreditCodeFormat));
                        }

                        //SubAccountIDFormatControl
                        if (string.IsNullOrEmpty(line.SubAccountID))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingSubAccountID));
                        }
                        else if (line.SubAccountID.Length < 3 || line.SubAccountID.Substring(0, 3) != line.MainAccountID)
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidSubAccountIDFormat));
                        }

                        //SubAccountDescriptionControl
                        if (string.IsNullOrEmpty(line.SubAccountDescription))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingSubAccountDescription));
                        }

                        //MainAccountDescriptionControl
                        if (string.IsNullOrEmpty(line.MainAccountDescription))
                        {
                            //error
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingMainAccountDescription));
                        }

                        //AmountFormatControl
                        if (line.Amount <= 0)
                        {
                            // Zero is reported as well as negative amounts.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidAmountFormat));
                        }

                        //DocumentControl
                        if (line.DocumentDate != DateTime.MinValue && string.IsNullOrEmpty(line.DocumentType))
                        {
                            // Any DocumentDate other than DateTime.MinValue counts as set and then
                            // needs a DocumentType.
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDocumentType));
                        }
                        if ((line.DocumentType == "invoice" || line.DocumentType == "other"))
                        {
                            if(string.IsNullOrEmpty(line.DocumentNumber))
                            {
                                // A missing number and a missing date add the same code; the final
                                // Distinct keeps only one.
                                errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDocumentTypeFormat));
                            }

                            if(line.DocumentDate == DateTime.MinValue)
                            {
                                errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDocumentTypeFormat));
                            }

                            // The difference is nullable, so a missing date makes both comparisons
                            // false; TimeSpan.Days truncates, so a gap of 10 days and 23 hours in
                            // either direction still passes.
                            if ((entryGroup.EnteredDate - line.DocumentDate)?.Days > 10 || (line.DocumentDate - entryGroup.EnteredDate)?.Days > 10)
                            {
                                errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidTransactionDate));
                            }
                        }
                        if (!string.IsNullOrEmpty(line.DocumentNumber) && string.IsNullOrEmpty(line.DocumentType))
                        {
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingDocumentType));
                        }
                        if (line.DocumentType == "other" && string.IsNullOrEmpty(line.DocumentTypeDescription))
                        {
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.MissingDocumentTypeDescription));
                        }
                        if (!string.IsNullOrEmpty(line.DocumentNumber))
                        {
                            // documentCount counts the lines of this entry that carry a document
                            // number, and control records that at least one did; both feed the
                            // all-or-none check after the line loop.
                            documentCount++;
                            control = true;
                            if (!controlDocumentNumbers.Contains(line.DocumentNumber))
                            {
                                controlDocumentNumbers.Add(line.DocumentNumber);
                            }

                        }
                        if (!string.IsNullOrEmpty(line.DocumentType) && !controlDocumentType.Contains(line.DocumentType))
                        {
                            controlDocumentType.Add(line.DocumentType);
                        }
                        if (!string.IsNullOrEmpty(line.PaymentMethod) && !controlPaymentMethodType.Contains(line.PaymentMethod))
                        {
                            controlPaymentMethodType.Add(line.PaymentMethod);
                        }

                        //EntryNumberControl

                        if (string.IsNullOrEmpty(line.EntryNumberCounter))
                        {
                            // An empty counter is rewritten to "0" on the line object itself, so
                            // it parses and is then compared as counter 0.
                            line.EntryNumberCounter = "0";
                        }
                        if (!int.TryParse(line.EntryNumberCounter, out int entryNumberCounter))
                        {
                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidEntryNumberCounter));
                        }
                        else if (entryNumberCounterControl && firstEntryNumberCounter != entryNumberCounter)
                        {
                            //error

                            errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidVoucherOrder));
                            // Only the first group whose counter differs from the expected one is
                            // reported; for example, with a first counter of 5 the second group is
                            // expected at 6, and a counter of 8 there is flagged and all later
                            // groups go unchecked.
                            entryNumberCounterControl = false;
                        }
                        productCount++;
                        // The number runs across all entries in processing order, so entries of 3
                        // and 2 lines get LineNumber 1 to 3 and 4 to 5.
                        line.LineNumber = productCount.ToString();
                    }

                    // From the second group on, the opening-description check no longer applies.
                    closingControl = false;
                    // More than one distinct non-empty document number within a single entry is
                    // reported once for that entry; the type and payment method checks below
                    // follow the same rule.
                    if (controlDocumentNumbers.Count > 1)
                    {
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.DuplicateDocumentNumbers));
                    }

                    if (controlDocumentType.Count > 1)
                    {
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.DuplicateDocumentType));
                    }

                    // Either every line of the entry has a document number or none does; with 3
                    // lines and 2 numbers, 2 differs from 3 and the entry is reported.
                    if (documentCount != entryGroup.Entries.Count() && control)
                    {
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidDocumentNumber));
                    }

                    if (controlPaymentMethodType.Count > 1)
                    {
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.DuplicatePaymentType));
                    }


                    // Cleared here so the next entry starts with empty sets.
                    controlDocumentNumbers.Clear();
                    controlDocumentType.Clear();
                    controlPaymentMethodType.Clear();

                    //BalanceControl
                    if (debitTotal != creditTotal)
                    {
                        // Totals are reset at the end of each group, so balance is checked per
                        // entry, not across the month.
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.UnbalancedDebitCreditTotal));
                    }

                    //LineCountControl
                    if (entryGroup.Entries.Count() > request.LineCount)
                    {
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.InvalidProductCount));
                    }

                    //TooFewProductsControl
                    if (entryGroup.Entries.Count() < 2)
                    {
                        // An entry needs at least two lines.
                        errors.Add(CreateError.Create(entryGroup.EntryNumber, ErrorCodes.TooFewProducts));
                    }



                    documentCount = 0;
                    debitTotal = 0;
                    creditTotal = 0;
                    control = false;
                    // Advances the counter expected for the next group by one.
                    firstEntryNumberCounter++;
                }


                // Distinct keeps the first error for each entry number and code, so repeated
                // line-level findings for one entry collapse to one.
                return errors.Distinct(new ErrorEqualityComparer()).ToList();
            }
        }
    }
}
