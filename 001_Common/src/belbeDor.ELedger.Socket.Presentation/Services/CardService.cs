/*
 * Gets certificates and a signer from a smart card through PKCS#11, or from a PFX file in test
 * mode. On the card path, a caller lists slots, selects one by description (which opens a
 * read-only session), logs in with the PIN, lists certificates, and then asks GetBase for a
 * signer. On the test path, SetSelectedTestSlot loads a PFX file, and GetBase returns a signer for
 * it. The session and the test certificate are instance state, and Clearbsc resets both. The
 * native library is static, so every instance in the process shares it.
 */
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Entities;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using ISession = Net.Pkcs11Interop.HighLevelAPI.ISession;

namespace belbeDor.ELedger.Socket.Presentation.Services
{
	/// <summary>
	/// Akıllı kart: kartın PKCS#11 sürücüsü (ayar: Pkcs11Library) üzerinden; Development'ta
	/// test slotları, TestCertificateFolder klasöründeki PFX dosyaları.
	/// </summary>
	public class CardService : ICardService
	{
		private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
		/// <summary>
		/// Loaded on first use from the Pkcs11Library setting read at that moment. Later changes to
		/// the setting have no effect for the rest of the process.
		/// </summary>
		private static IPkcs11Library library;
		private readonly IConfiguration configuration;
		private ISession session;
		private X509Certificate2 testCertificate;

		static CardService()
		{
			// glibc 2.34 ve sonrası libdl.so dağıtmıyor: Pkcs11Interop'un "libdl" içe aktarımı libdl.so.2'ye gider.
			if (OperatingSystem.IsLinux())
			{
				// The resolver only handles "libdl". For any other name it returns IntPtr.Zero, so
				// the default lookup is used.
				NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
					(name, assembly, path) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
			}
		}

		public CardService(IConfiguration configuration)
		{
			this.configuration = configuration;
		}

		private IPkcs11Library Library =>
			library ??= factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, configuration["Pkcs11Library"], AppType.MultiThreaded);

		public List<Slot> GetSlots()
		{
			// Only slots with a token inserted are listed. SlotName is the slot description, the
			// text SetSelectedSlot compares against.
			return Library.GetSlotList(SlotsType.WithTokenPresent)
				.Select(slot => new Slot { SlotID = slot.SlotId, SlotName = slot.GetSlotInfo().SlotDescription })
				.ToList();
		}

		public bool SetSelectedSlot(string terminal)
		{
			// Runs first, so an earlier session and test certificate are dropped even when no slot
			// matches. In that case the method returns false and session stays null.
			Clearbsc();
			// Needs an exact match on the description. If two slots share a description, the first
			// one listed wins.
			var slot = Library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(x => x.GetSlotInfo().SlotDescription == terminal);
			session = slot?.OpenSession(SessionType.ReadOnly);
			return slot != null;
		}

		public List<Certificate> GetSelectedSlotCertificates()
		{
			// In test mode session is null, so this returns an empty list. The test certificate is
			// returned by SetSelectedTestSlot instead.
			return session == null ? new List<Certificate>() : FindCertificates().Select(x => ToCertificate(x.Certificate)).ToList();
		}

		public string SelectedSlotLogin(string pin)
		{
			try
			{
				session.Login(CKU.CKU_USER, pin);
				// Callers get this literal on success and the PKCS#11 error message otherwise.
				// Only Pkcs11Exception is caught.
				return "success";
			}
			catch (Pkcs11Exception e)
			{
				return e.Message;
			}
		}

		public BaseResult GetBase(Certificate certificate)
		{
			// Checked before the session, so in test mode the certificate argument is ignored.
			if (testCertificate != null)
			{
				return new BaseResult { eCertificate = new ECertificate(testCertificate.RawData), baseSigner = new RsaSigner(testCertificate.GetRSAPrivateKey()), DigestMethod = DigestMethod.SHA_256 };
			}
			if (session == null)
			{
				throw new InvalidOperationException("Sertifika seçilmedi.");
			}
			// Matches on the serial number string that ToCertificate exposed. First throws
			// InvalidOperationException when no certificate on the card has that serial.
			var found = FindCertificates().First(x => x.Certificate.SerialNumber == certificate.SerialNumber);
			// The signer keeps a reference to the current session. A later Clearbsc disposes the
			// session that this signer depends on.
			return new BaseResult { eCertificate = new ECertificate(found.Certificate.RawData), baseSigner = new TokenSigner(session, found.Id), DigestMethod = DigestMethod.SHA_256 };
		}

		public List<Certificate> SetSelectedTestSlot(string terminal, string pin)
		{
			Clearbsc();
			// The terminal value is a file name under the configured folder. For example, folder
			// "certs" and terminal "a.pfx" give BaseDirectory/certs/a.pfx, and the pin is that
			// file's password.
			var path = Path.Combine(AppContext.BaseDirectory, configuration["TestCertificateFolder"], terminal);
			testCertificate = X509CertificateLoader.LoadPkcs12FromFile(path, pin);
			return new List<Certificate> { ToCertificate(testCertificate) };
		}

		public Context CreateContext()
		{
			var context = new Context();
			// SHA-256, the same digest that GetBase reports and that both signers use.
			context.Config.AlgorithmsConfig.DigestMethod = DigestMethod.SHA_256;
			return context;
		}

		public void Clearbsc()
		{
			// Son oturumun kapanması kullanıcı girişini de sonlandırır.
			session?.Dispose();
			session = null;
			// With both fields cleared, GetBase throws until a slot or a test file is selected
			// again.
			testCertificate = null;
		}

		private List<(X509Certificate2 Certificate, byte[] Id)> FindCertificates()
		{
			// Finds every certificate object the session can see.
			var attributes = new List<IObjectAttribute> { session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
			return session.FindAllObjects(attributes)
				.Select(handle => session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID }))
				.Select(values => (X509CertificateLoader.LoadCertificate(values[0].GetValueAsByteArray()), values[1].GetValueAsByteArray()))
				.ToList();
		}

		private static Certificate ToCertificate(X509Certificate2 certificate)
		{
			// Only the serial and subject are exposed. The serial is what GetBase later uses to
			// find the certificate again.
			return new Certificate { SerialNumber = certificate.SerialNumber, Subject = certificate.Subject };
		}

		private class RsaSigner : BaseSigner
		{
			private readonly RSA key;

			public RsaSigner(RSA key)
			{
				this.key = key;
			}

			/// <summary>
			/// SignData hashes the data with SHA-256 and applies PKCS#1 v1.5 padding, the same
			/// result form as CKM_SHA256_RSA_PKCS on the card path.
			/// </summary>
			public byte[] sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		/// <summary>
		/// Kartta, sertifika ile aynı CKA_ID'li özel anahtarla imzalar (giriş yapılmış olmalı).
		/// </summary>
		private class TokenSigner : BaseSigner
		{
			private readonly ISession session;
			private readonly byte[] id;

			public TokenSigner(ISession session, byte[] id)
			{
				this.session = session;
				this.id = id;
			}

			public byte[] sign(byte[] data)
			{
				var attributes = new List<IObjectAttribute>
				{
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
					session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
				};
				// The key is looked up again on every call. First throws if no private key with
				// this ID is visible in the session.
				var key = session.FindAllObjects(attributes).First();
				// This mechanism hashes the raw data on the token, so callers pass unhashed data,
				// just as with RsaSigner.
				return session.Sign(session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, data);
			}
		}
	}
}
