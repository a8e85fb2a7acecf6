/*
 * Signs a base64, zipped XML file with a smart-card certificate and returns the signed XML
 * re-zipped, plus the signature value and the file size. SignQueryHandler first checks that the
 * certificate subject's serial number equals TaxNumber. It then unzips the content, and for the KB
 * and YB file types it patches a measurableQuantity node and appends a SignatureValue element.
 * Next it builds an enveloped XML signature through a context from ICardService, signs it with the
 * card signer, and zips the result under FileName. Any exception is reported on the console and
 * turned into a B1 error.
 */
using FluentValidation;
using MediatR;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Entities;
using belbeDor.Exceptions;
using belbeDor.Exceptions.Codes;
using belbeDor.Utility;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;

namespace belbeDor.ELedger.Socket.Common.Handler.Card
{
    /// <summary>
    /// Result of SignQuery. It holds the zipped signed XML, the base64 signature value and the size
    /// of the signed XML in megabytes as a string.
    /// </summary>
    public class SignResponse
    {
        public byte[] ZipXml { get; set; }
        public String SignatureValueBase64 { get; set; }

        public string Size { get; set; } = null;
    }
}

namespace belbeDor.ELedger.Socket.Common.Handler.Card.Queries.Sign
{
    public class SignQuery : IRequest<SignResponse>
    {
        /// <summary>
        /// Kart sertifika nesnesi
        /// </summary>
        /// <value></value>
        public Certificate CertificateInfo { get; set; }
        /// <summary>
        /// Base64 string formatında imzalanacak dosya
        /// </summary>
        /// <value></value>
        public string Base64stringXml { get; set; }
        /// <summary>
        /// İmzalanan dosya ismi
        /// </summary>
        /// <value></value>
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string SignatureValue { get; set; }
        public string TaxNumber { get; set; }
        public string Size { get; set; } = null;
        /// <summary>
        /// MediatR handler. The certificate returned by ICardService.GetBase supplies the subject
        /// to check, the digest method, the certificate for KeyInfo and the signer that is used.
        /// </summary>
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
                    var sertifika = cardService.GetBase(request.CertificateInfo);

                    // The certificate subject's serial number attribute must equal the requested
                    // TaxNumber. A mismatch builds a B1 error and calls AutoThrow.
                    if (sertifika.eCertificate.getSubject().getSerialNumberAttribute() != request.TaxNumber)
                    {
                        Error
                         .Create("HATALI ISTEK")
                         .WithCode(ErrorCodes.B1)
                         .WithDetail("Firma Müşavire Kayıtlı Değil")
                         .AutoThrow();
                    }


                    byte[] byteContent = Convert.FromBase64String(request.Base64stringXml);
                    var text = ZipUtility.UnzipToStringAsync(byteContent).Result;

                    // Only KB and YB files are rewritten before signing. All other types are
                    // signed as they were unzipped.
                    if (request.FileType == "KB" || request.FileType == "YB")
                    {
                        //Sign Value Base64;
                        text = ZipUtility.UnzipToStringAsync(byteContent).Result;
                        XmlDocument xmlDoc = new XmlDocument();
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsManager.AddNamespace("gl-bus", "http://www.xbrl.org/int/gl/bus/2006-10-25");
                        xmlDoc.LoadXml(text);
                        // The prefix is bound to the XBRL GL bus namespace through nsManager. If
                        // no measurableQuantity node exists, the Size value is simply not written.
                        XmlNode measurableQuantityNode = xmlDoc.SelectSingleNode("//gl-bus:measurableQuantity", nsManager);
                        if (measurableQuantityNode != null)
                        {
                            measurableQuantityNode.InnerText = request.Size;
                        }
                        XmlElement root = xmlDoc.DocumentElement;
                        // The SignatureValue markup is appended as raw text to the end of the
                        // root's inner XML, so request.SignatureValue is inserted without
                        // escaping.
                        root.InnerXml += "<ds:SignatureValue>" + request.SignatureValue + "</ds:SignatureValue>";
                        text = xmlDoc.InnerXml;
                    }

                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                    {
                        // Whitespace is kept so that the serialized document, which is what gets
                        // digested and returned, stays byte for byte like the input.
                        XmlDocument xDoc = new XmlDocument() { PreserveWhitespace = true };
                        xDoc.Load(XmlReader.Create(stream));

                        Context context = cardService.CreateContext();
                        context.Document = xDoc;
                        XMLSignature signature = new XMLSignature(context, false);
                        // The signature element is attached to the document before signing.
                        // Combined with the ENVELOPED transform, this keeps the signature itself
                        // out of the digest over the document.
                        xDoc.DocumentElement.AppendChild(signature.Element);

                        Transforms transforms = new Transforms(context);
                        transforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));

                        // An empty URI references the whole document, and the digest algorithm
                        // comes from the card certificate.
                        signature.addDocument("", "text/xml", transforms, sertifika.DigestMethod, false);
                        // DateTime.Now records the signing time in the machine's local time.
                        signature.QualifyingProperties.SignedSignatureProperties.SigningTime = DateTime.Now;

                        signature.addKeyInfo(sertifika.eCertificate);
                        signature.sign(sertifika.baseSigner);

                        String imzaDegeriBase64 = Convert.ToBase64String(signature.SignatureValue);

                        byte[] resultFile = Encoding.UTF8.GetBytes(xDoc.InnerXml);

                        byte[] zipByte = ZipUtility.AddZipAsync(resultFile, request.FileName).Result;
                        CultureInfo usCulture = new CultureInfo("en-US");
                        // Bytes are converted to MB, then truncated to two decimals rather than
                        // rounded. For example, 3,000,000 bytes is 2.861 MB, which times 100 is
                        // 286.1, floors to 286 and gives "2.86". The en-US culture forces a dot as
                        // the separator.
                        decimal totalMB = Convert.ToDecimal(resultFile.Length) / 1048576;
                        var truncatedMB = Math.Floor(totalMB * 100) / 100;
                        var size = truncatedMB.ToString("0.00", usCulture);

                        return new SignResponse
                        {
                            SignatureValueBase64 = imzaDegeriBase64,
                            ZipXml = zipByte,
                            Size = size
                        };
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Error
                       .Create("HATALI ISTEK")
                       .WithCode(ErrorCodes.B1)
                       .WithDetail("Bir Hata Oluştu Lütfen Consol Ekranını Kontrol Ediniz. : " + e.Message)
                       .AutoThrow();
                    // The catch always ends with this explicit throw, so it never falls through
                    // without an exception.
                    throw new Exception("Bir Hata Oluştu Lütfen Consol Ekranını Kontrol Ediniz. : " + e.Message);
                }


            }
        }
    }
}
