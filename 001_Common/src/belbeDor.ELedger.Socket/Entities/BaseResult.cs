using tr.gov.tubitak.uekae.esya.api.xmlsignature;

namespace belbeDor.ELedger.Socket.Entities
{
	/// <summary>
	/// Seçili sertifika ile imzalamak için gerekenler.
	/// </summary>
	public class BaseResult
	{
		public ECertificate eCertificate { get; set; }
		public BaseSigner baseSigner { get; set; }
		public DigestMethod DigestMethod { get; set; }
	}
}
