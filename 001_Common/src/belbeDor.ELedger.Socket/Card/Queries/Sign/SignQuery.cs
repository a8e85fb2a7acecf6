/*
 * Signs an accounting XML file with the selected card certificate. The handler rejects
 * certificates whose subject serial number differs from TaxNumber, then unzips the base64 input.
 * For KB and YB files it writes Size into gl-bus:measurableQuantity and appends a
 * ds:SignatureValue element. It then adds an enveloped XML signature through the card service's
 * context and signs with the certificate's signer. Finally it re-zips the signed document under
 * FileName and returns the base64 signature value, the zip and the document size in megabytes.
 */
using MediatR;
using belbeDor.ELedger.Socket.Common.Handler.Card;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Common.Shared;
using belbeDor.ELedger.Socket.Entities;
using belbeDor.Exceptions;
using belbeDor.Exceptions.Codes;
using belbeDor.Utility;
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;

namespace belbeDor.ELedger.Socket.Card.Queries.Sign
{
	public class SignQuery : IRequest<SignResponse>
	{
		public Certificate CertificateInfo { get; set; }
		public string Base64stringXml { get; set; }
		public string FileName { get; set; }
		public string FileType { get; set; }
		public string SignatureValue { get; set; }
		public string TaxNumber { get; set; }
		public string Size { get; set; }
		public class SignQueryHandler : IRequestHandler<SignQuery, SignResponse>
		{
			private readonly ICardService cardService;

			public SignQueryHandler(ICardService cardService)
			{
				this.cardService = cardService;
			}

			public async Task<SignResponse> Handle(SignQuery request, CancellationToken cancellationToken)
			{
				try
				{
					SignResponse response;

					var selectedCertificate = cardService.GetBase(request.CertificateInfo);
					// The subject's serial number attribute must equal TaxNumber exactly; a
					// mismatch is reported as a validation error.
					if (selectedCertificate.eCertificate.getSubject().getSerialNumberAttribute() != request.TaxNumber)
					{
						Error.Create("HATALI ISTEK")
						.WithCode(ErrorCodes.Validation_Error)
						.WithDetail($"Firma Müşavire Kayıtlı Değil")
						.AutoThrow();
					}
					var fileBase64 = Convert.FromBase64String(request.Base64stringXml);
					var xmlString = ZipUtility.UnzipToStringAsync(fileBase64).Result;
					if (request.FileType == "KB" || request.FileType == "YB")
					{
						xmlString = ZipUtility.UnzipToStringAsync(fileBase64).Result;

						XmlDocument doc = new XmlDocument();
						var nsmgr = new XmlNamespaceManager(doc.NameTable);
						nsmgr.AddNamespace("gl-bus", "http://www.xbrl.org/int/gl/bus/2006-10-25");
						doc.LoadXml(xmlString);
						// The gl-bus prefix in the XPath resolves only through nsmgr; if no such
						// node exists, the quantity is left unchanged.
						var node = doc.SelectSingleNode("//gl-bus:measurableQuantity", nsmgr);
						if (node != null)
						{
							node.InnerText = request.Size;
						}

						XmlElement root = doc.DocumentElement;

						// Escape turns characters such as < and & into entities so SignatureValue
						// lands as text; setting InnerXml reparses the whole root content after
						// the append.
						root.InnerXml = root.InnerXml + "<ds:SignatureValue>" + SecurityElement.Escape(request.SignatureValue) + "</ds:SignatureValue>";
						xmlString = doc.InnerXml;
					}
					var readerStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString));
					using (readerStream)
					{
						// Whitespace is preserved on reload so the signed content keeps the exact
						// text of xmlString.
						XmlDocument content = new XmlDocument { PreserveWhitespace = true };
						content.Load(XmlReader.Create(readerStream));
						Context context = cardService.CreateContext();
						context.Document = content;
						XMLSignature signature = new XMLSignature(context, false);
						content.DocumentElement.AppendChild(signature.Element);
						var xmlTransforms = new Transforms(context);
						// With the empty URI the signature covers the whole document, and the
						// enveloped transform leaves the signature element itself out of the
						// digest.
						xmlTransforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));

						signature.addDocument("", "text/xml", xmlTransforms, context.Config.AlgorithmsConfig.DigestMethod, false);
						signature.QualifyingProperties.SignedSignatureProperties.SigningTime = DateTime.Now;
						signature.addKeyInfo(selectedCertificate.eCertificate);
						signature.sign(selectedCertificate.baseSigner);
						var signatureBase64 = Convert.ToBase64String(signature.SignatureValue);

						var fileContent = Encoding.UTF8.GetBytes(content.InnerXml);
						var zipXml = ZipUtility.AddZipAsync(fileContent, request.FileName).Result;

						var us = new CultureInfo("en-US");
						decimal sizeMb = Convert.ToDecimal(fileContent.Length) / 1048576;
						// 1048576 bytes is one MiB. The value is floored to two places, not
						// rounded: 1,100,000 bytes gives 1.0490…, then 104 / 100 = 1.04, printed
						// with en-US as "1.04".
						decimal truncatedSizeMb = Math.Floor(sizeMb * 100) / 100;
						string size = truncatedSizeMb.ToString("0.00", us);
						response = new SignResponse { SignatureValueBase64 = signatureBase64, ZipXml = zipXml, Size = size };
					}
					return response;
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					Error.Create("HATALI ISTEK")
					.WithCode(ErrorCodes.Validation_Error)
					.WithDetail($"Bir Hata Oluştu Lütfen Consol Ekranını Kontrol Ediniz. : " + e.Message)
					.AutoThrow();
					throw new Exception("Bir Hata Oluştu Lütfen Consol Ekranını Kontrol Ediniz. : " + e.Message);
				}
			}
		}
	}
}
