/*
 * Numbers the ledger rule violations from 1 to 31 without gaps. CreateError keys its title and
 * description table on these members and passes the number itself into each Error. Renumbering a
 * member therefore changes the code that Error carries.
 */
namespace belbeDor.ELedger.Socket.Common.Exceptions
{
    /// <summary>
    /// Defter satırlarının e-Defter kurallarına göre hata kodları.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        /// Values start at 1, so default(ErrorCodes), which is 0, names no member and has no entry
        /// in CreateError's table.
        /// </summary>
        InvalidEntryNumberCounter = 1,
        InvalidFirstMonthFirstItemDescription = 2,
        InvalidLastMonthLastItemDescription = 3,
        InvalidDocumentFiscalPeriod = 4,
        FistalYearDoesNotMatchEnteredDate = 5,
        MissingPaymentMethod = 6,
        InvalidTaxNumber = 7,
        InvalidBranchNumber = 8,
        MissingEnteredBy = 9,
        MissingMainAccountID = 10,
        InvalidMainAccountIDFormat = 11,
        MissingDebitCreditCode = 12,
        InvalidDebitCreditCodeFormat = 13,
        MissingSubAccountID = 14,
        InvalidSubAccountIDFormat = 15,
        MissingSubAccountDescription = 16,
        MissingMainAccountDescription = 17,
        InvalidAmountFormat = 18,
        InvalidDocumentType = 19,
        InvalidDocumentTypeFormat = 20,
        InvalidTransactionDate = 21,
        MissingDocumentType = 22,
        MissingDocumentTypeDescription = 23,
        InvalidVoucherOrder = 24,
        DuplicateDocumentNumbers = 25,
        DuplicateDocumentType = 26,
        InvalidDocumentNumber = 27,
        DuplicatePaymentType = 28,
        UnbalancedDebitCreditTotal = 29,
        InvalidProductCount = 30,
        TooFewProducts = 31
    }
}
