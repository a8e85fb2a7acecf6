/*
 * Builds the Error reported for a ledger rule violation from its ErrorCodes value. A static table
 * gives each code a fixed Turkish title and description. Create reads both for the code and hands
 * them to Error's constructor, together with the entry number it was given and the code's integer
 * value. The table has one entry for each of the 31 members of ErrorCodes, so every declared code
 * resolves.
 */
using System.Collections.Generic;

namespace belbeDor.ELedger.Socket.Common.Exceptions
{
    public class CreateError
    {
        /// <summary>
        /// The class only reads this table after initialization, so adding a member to ErrorCodes
        /// without an entry here makes Create throw for that member. Titles are not unique:
        /// InvalidDocumentType and MissingDocumentType both carry "Belge Türü Eksik" and differ
        /// only in description, so only the integer code tells them apart. Each description states
        /// the rule that the code reports, such as the debit/credit code being D or C, or the
        /// account codes whose lines need a payment method.
        /// </summary>
        private static readonly IDictionary<ErrorCodes, (string Title, string Description)> messages = new Dictionary<ErrorCodes, (string, string)>
        {
            {ErrorCodes.InvalidEntryNumberCounter,("Geçersiz Fiş Sıra Numarası","Fiş sıra numarası (EntryNumberCounter) sayı olmalıdır.")},
            {ErrorCodes.InvalidFirstMonthFirstItemDescription,("Açılış Fişi Açıklaması Hatalı","Mali yılın ilk ayındaki ilk fişin satır açıklaması 'Açılış Fişi' olmalıdır.")},
            {ErrorCodes.InvalidLastMonthLastItemDescription,("Kapanış Fişi Açıklaması Hatalı","Mali yılın son ayındaki son fişin satır açıklaması 'Kapanış Fişi' olmalıdır.")},
            {ErrorCodes.InvalidDocumentFiscalPeriod,("Fiş Dönemi Hatalı","Fiş tarihi sorgulanan yıl ve ay içinde değildir.")},
            {ErrorCodes.FistalYearDoesNotMatchEnteredDate,("Fiş Tarihi Mali Yıl Dışında","Fiş tarihi mali yılın başlangıç ve bitiş tarihleri arasında olmalıdır.")},
            {ErrorCodes.MissingPaymentMethod,("Ödeme Şekli Eksik","Kasa, banka, çek, senet ve satıcı hesaplarına (100, 101, 102, 103, 108, 121, 321) ait satırlarda ödeme şekli girilmelidir.")},
            {ErrorCodes.InvalidTaxNumber,("VKN/TCKN Hatalı","Satırın vergi numarası firmanın vergi numarası ile aynı değildir.")},
            {ErrorCodes.InvalidBranchNumber,("Şube Numarası Hatalı","Satırın şube numarası firmanın şube numarası ile aynı değildir.")},
            {ErrorCodes.MissingEnteredBy,("Kaydı Giren Eksik","Kaydı giren (EnteredBy) en az 3 karakter olmalıdır.")},
            {ErrorCodes.MissingMainAccountID,("Ana Hesap Kodu Eksik","Ana hesap kodu en az 3 karakter olmalıdır.")},
            {ErrorCodes.InvalidMainAccountIDFormat,("Ana Hesap Kodu Formatı Hatalı","Ana hesap kodu yalnızca rakamlardan oluşmalıdır.")},
            {ErrorCodes.MissingDebitCreditCode,("Borç/Alacak Kodu Eksik","Satırın borç/alacak kodu girilmelidir.")},
            {ErrorCodes.InvalidDebitCreditCodeFormat,("Borç/Alacak Kodu Hatalı","Borç/alacak kodu 'D' (borç) veya 'C' (alacak) olmalıdır.")},
            {ErrorCodes.MissingSubAccountID,("Alt Hesap Kodu Eksik","Satırın alt hesap kodu girilmelidir.")},
            {ErrorCodes.InvalidSubAccountIDFormat,("Alt Hesap Kodu Formatı Hatalı","Alt hesap kodu ana hesap kodu ile başlamalıdır.")},
            {ErrorCodes.MissingSubAccountDescription,("Alt Hesap Adı Eksik","Satırın alt hesap adı girilmelidir.")},
            {ErrorCodes.MissingMainAccountDescription,("Ana Hesap Adı Eksik","Satırın ana hesap adı girilmelidir.")},
            {ErrorCodes.InvalidAmountFormat,("Tutar Hatalı","Satır tutarı sıfırdan büyük olmalıdır.")},
            {ErrorCodes.InvalidDocumentType,("Belge Türü Eksik","Belge tarihi olan satırda belge türü girilmelidir.")},
            {ErrorCodes.InvalidDocumentTypeFormat,("Belge Bilgisi Eksik","Belge türü 'invoice' veya 'other' olan satırda belge numarası ve belge tarihi girilmelidir.")},
            {ErrorCodes.InvalidTransactionDate,("Belge Tarihi Hatalı","Belge tarihi ile fiş tarihi arasındaki fark 10 günden fazla olamaz.")},
            {ErrorCodes.MissingDocumentType,("Belge Türü Eksik","Belge numarası olan satırda belge türü girilmelidir.")},
            {ErrorCodes.MissingDocumentTypeDescription,("Belge Türü Açıklaması Eksik","Belge türü 'other' olan satırda belge türü açıklaması girilmelidir.")},
            {ErrorCodes.InvalidVoucherOrder,("Fiş Sırası Hatalı","Fiş sıra numaraları ardışık olmalıdır.")},
            {ErrorCodes.DuplicateDocumentNumbers,("Birden Fazla Belge Numarası","Bir fişin satırlarında tek bir belge numarası olmalıdır.")},
            {ErrorCodes.DuplicateDocumentType,("Birden Fazla Belge Türü","Bir fişin satırlarında tek bir belge türü olmalıdır.")},
            {ErrorCodes.InvalidDocumentNumber,("Belge Numarası Eksik","Belge numarası olan bir fişin tüm satırlarında belge numarası olmalıdır.")},
            {ErrorCodes.DuplicatePaymentType,("Birden Fazla Ödeme Şekli","Bir fişin satırlarında tek bir ödeme şekli olmalıdır.")},
            {ErrorCodes.UnbalancedDebitCreditTotal,("Borç/Alacak Dengesiz","Fişin borç toplamı alacak toplamına eşit olmalıdır.")},
            {ErrorCodes.InvalidProductCount,("Satır Sayısı Fazla","Fişin satır sayısı izin verilen satır sayısını geçemez.")},
            {ErrorCodes.TooFewProducts,("Satır Sayısı Az","Bir fişte en az 2 satır olmalıdır.")}
        };

        /// <summary>
        /// The indexer is read twice per call. A value with no entry, such as a number outside 1 to
        /// 31 cast to ErrorCodes, throws KeyNotFoundException instead of producing an Error. For
        /// example, Create("15", ErrorCodes.TooFewProducts) passes the title "Satır Sayısı Az", the
        /// description requiring at least two lines, the entry number "15" and the integer 31.
        /// </summary>
        public static Error Create(string entryNumber, ErrorCodes code) =>
            new Error(messages[code].Title, messages[code].Description, entryNumber, (int)code);
    }
}
