/*
 * Turkish detail texts kept as constants for the detail of an error entry, such as through
 * Error.WithDetail. Entries containing {0} or {1} are composite format strings that string.Format
 * fills only when WithDetail receives arguments. A template passed without arguments is stored
 * with its placeholders unchanged.
 */
namespace belbeDor.Exceptions.Details
{
    public class ErrorDetails
    {
        /// <summary>
        /// {0} is the company's VKN.
        /// </summary>
        public const string CompanyNotBelongToDealer = "{0} VKN'li Firma Bayiye Tanımlı Değildir";
        /// <summary>
        /// {0} is the credit required and {1} the credit available. For example,
        /// WithDetail(RemainingCreditNotEnough, 50, 20) puts 50 after "Gereken" and 20 after
        /// "Mevcut".
        /// </summary>
        public const string RemainingCreditNotEnough = "Kontörünüz İşlem İçin Yetersizdir ( Gereken : {0} - Mevcut : {1} )";
        /// <summary>
        /// Same argument order as the credit template: required storage packages first, then
        /// available.
        /// </summary>
        public const string RemainingStoragePackageNotEnough = "Kalan Saklama Paket Sayınız Yetersizdir ( Gereken : {0} - Mevcut : {1} )";
        /// <summary>
        /// {0} is the package code and {1} the end date, which string.Format renders in the current
        /// culture unless it is passed already formatted.
        /// </summary>
        public const string CreditPackageDateExpired = "{0} Kodlu Kontör Paketinizin Süresi {1} İtibarı İle Sona Ermiştir.";
        /// <summary>
        /// {0} is the advisor's VKN.
        /// </summary>
        public const string AccountingAlreadyExists = "{0} VKN'li Müşavir Kaydı Bulunmaktadır!";
        public const string AccountingAddError = "Müşavir Eklenemedi!";
        public const string EmailAlreadyInUse = "Email Adresi Kullanılmaktadır.";
        public const string UserAddError = "Kullanıcı Eklenemedi.";
        public const string UserDeleteError = "Kullanıcı Silinemedi.";
        public const string UserPermissionsCreateError = "Kullanıcı Yetkileri Oluşturulamadı.";
        public const string AccountingUserAddError = "Kullanıcı Müşavire Eklenemedi!";
        public const string UserPasswordUpdateError = "Kullanıcı Şifresi Güncellenemedi!";
        public const string UserPermissionsDeleteError = "Kullanıcı Yetkileri Silinemedi.";
        public const string AccountingUpdateError = "Müşavir Güncellenemedi!";
        public const string UserUpdateError = "Kullanıcı Güncellenemedi!";
        public const string UserPermissionsUpdateError = "Kullanıcı Yetkileri Güncellenemedi!";
        public const string CompanyNotFound = "Firma Sistemde Bulunamadı!";
        public const string CompanyAddAsAccountingError = "Firma Müşavir Olarak Eklenemedi!";
        public const string CompanyAddError = "Firma Eklenemedi.";
        public const string AccountingAddToCompanyError = "Firmaya Mali Müşavir Eklenemedi.";
        public const string CompanyQueryTitleAddError = "Firmaya Sorgu Başlığı Eklenemedi.";
        public const string BringQueryTitleError = "Sorgu Başlıkları Getirilirken Hata Oluştu.";
        public const string CreditAddError = "Kontör Eklenemedi.";
        public const string CreditUpdateError = "Kontör Bilgisi Güncelleme Hatası.";
        public const string DealerAddToCompanyError = "Firmaya Bayi Atanamadı!";
        public const string ErpAddError = "ERP Eklenemedi.";
        public const string ErpUpdateError = "ERP Güncellenirken Hata Oluştu.";
        public const string ErpFieldAddError = "ERP Field Eklenemedi";
        public const string ErpFieldDeleteError = "ERP Field Silinemedi.";
        public const string ModuleAddError = "Modül Eklenemedi";
        public const string CompanyQueryAddError = "Firmaya Modül Eklenemedi";
        public const string CompanyQueryAlreadyExists = "Bu Sorgu Firmaya Daha Önce Eklenmiş.";
        /// <summary>
        /// {0} is the year being checked.
        /// </summary>
        public const string CompanyPackageAlreadyExistInThisYear = "{0} Yılı İçerisinde Firmaya Tanımlı Paket Bulunmaktadır!";
        public const string UserAddToCompanyError = "Kullanıcı Firmaya Eklenemedi!";
        public const string FileDeleteError = "Dosya Silinemedi.";
        public const string RecordUpdateError = "Kayıt Güncellenemedi.";
        public const string BringQueryError = "Sorgular Getirilirken Hata Oluştu.";
        public const string DocumentNotFound = "Döküman Bulunamadı.";
        /// <summary>
        /// {0} is the dealer code that was looked up.
        /// </summary>
        public const string DealerCodeNotExists = "{0} Koduna Sahip Bayi Bulunmamaktadır.";
        public const string SubDealerCreditCanNotBeAdded = "Alt Bayiye Kontör Eklenemez.";
        public const string SubDealerStoragePackageCanNotBeAdded = "Alt Bayiye Saklama Paketi Tanımlanamaz!";
        public const string UserAddToDealerError = "Kullanıcı Bayiye Eklenemedi!";
        /// <summary>
        /// {0} is the ETTN value already on record.
        /// </summary>
        public const string UUIDAlreadyExists = "{0} ETTN Numarası Sistemde Kayıtlıdır.";
        public const string GibRecordNotFound = "GİB'de Kayıt Bulunamadı.";
        public const string GibEnvelopeStatusNotReturned = "GİB Service Durum Kodu Döndürmedi.";
        public const string CompanyDespatchModuleAlreadyActivated = "Bu Firmanın Aktif E-İrsaliye Modülü Bulunmaktadır. Önce E-İrsaliye Modülünün Deaktivasyon Yapılması Gerekmektedir.";
        /// <summary>
        /// {0} is the current status, which blocks the close operation.
        /// </summary>
        public const string CancelUserError = "Durum {0} İken Kullanıcı Kapatma İşlemi Yapılamaz.";
        public const string CanselUserEnvelopeError = "Kullanıcı Kapatma Zarfı Bulunamadı.";
        /// <summary>
        /// {0} is the current status, which blocks approval.
        /// </summary>
        public const string ProcessUserError = "Durum {0} İken Onaylanamaz.";
        public const string ProcessUserDeleteError = "Silme İşlemi Hatalı";
        public const string EnvelopeNotFound = "Zarf Bulunamadı.";
        public const string EnvelopeContentUpdateError = "Zarf İçeriği Güncellenemedi.";
        public const string EnvelopeNotCompleted = "Zarf Güncellenebilir Durumda.";
        public const string EnvelopeStatusNotAvailableForReSend = "Zarf Yeniden Gönderilebilir Durumda Değil.";
        public const string EnvelopeContentCopyError = "Zarf İçeriği Kopyalanamadı.";
        public const string DealerAddToAccountingError = "Müşavire Bayi Atanamadı!";
        /// <summary>
        /// {0} is the tax number the card was expected to belong to.
        /// </summary>
        public const string CertificatesDoNotMatch = "Bu Akıllı Kart {0} Vergi Numaralı Firmaya Ait Değildir.";
    }
}
