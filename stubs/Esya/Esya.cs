// Stand-in for TÜBİTAK's ESYA (MA3) e-signature API (tr.gov.tubitak.uekae.esya.api.*), which no
// package registry serves. It holds only the members that the service calls, and signs for real:
// an enveloped XML-DSig signature (RSA-SHA256) with a XAdES SigningTime, built with
// System.Security.Cryptography.Xml, that SignedXml.CheckSignature verifies against the certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature
{
    public interface BaseSigner
    {
        /// <summary>Signs the bytes (RSA PKCS#1 v1.5 over their SHA-256 digest).</summary>
        byte[] sign(byte[] data);
    }

    public class EName
    {
        private readonly X500DistinguishedName name;

        public EName(X500DistinguishedName name) => this.name = name;

        /// <summary>The serialNumber attribute (OID 2.5.4.5): the holder's tax number.</summary>
        public string getSerialNumberAttribute()
        {
            foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.5")
                    return rdn.GetSingleElementValue();
            return null;
        }
    }

    public class ECertificate
    {
        private readonly X509Certificate2 certificate;

        public ECertificate(byte[] encoded) => certificate = X509CertificateLoader.LoadCertificate(encoded);

        public EName getSubject() => new EName(certificate.SubjectName);

        public byte[] getEncoded() => certificate.RawData;
    }

    public class DigestMethod
    {
        /// <summary>
        /// This stub offers only SHA-256, whereas ESYA's DigestMethod also offers other digests
        /// such as SHA-1, SHA-384 and SHA-512.
        /// </summary>
        public static readonly DigestMethod SHA_256 = new DigestMethod(SignedXml.XmlDsigSHA256Url, HashAlgorithmName.SHA256);

        private readonly HashAlgorithmName hashAlgorithm;

        private DigestMethod(string url, HashAlgorithmName hashAlgorithm)
        {
            Url = url;
            this.hashAlgorithm = hashAlgorithm;
        }

        public string Url { get; }

        internal byte[] Digest(byte[] data)
        {
            using var hash = IncrementalHash.CreateHash(hashAlgorithm);
            hash.AppendData(data);
            return hash.GetHashAndReset();
        }
    }

    public class AlgorithmsConfig
    {
        public DigestMethod DigestMethod { get; set; }
    }

    public class Config
    {
        public AlgorithmsConfig AlgorithmsConfig { get; } = new AlgorithmsConfig();
    }

    public class Context
    {
        public XmlDocument Document { get; set; }
        public Config Config { get; } = new Config();
    }

    public class TransformType
    {
        public static readonly TransformType ENVELOPED = new TransformType(SignedXml.XmlDsigEnvelopedSignatureTransformUrl);

        private TransformType(string url) => Url = url;

        public string Url { get; }
    }

    public class SignedSignatureProperties
    {
        public DateTime? SigningTime { get; set; }
    }

    public class QualifyingProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
    }

    public class XMLSignature
    {
        private const string Ds = SignedXml.XmlDsigNamespaceUrl;
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";

        private readonly Context context;
        private readonly string id = "Signature-" + Guid.NewGuid().ToString("N");
        private string documentUri;
        private Transforms documentTransforms;
        private DigestMethod digestMethod;
        private ECertificate certificate;

        /// <summary>A ds:Signature of context.Document; sign fills it where the caller has put it.</summary>
        public XMLSignature(Context context, bool detached)
        {
            this.context = context;
            Element = context.Document.CreateElement("ds", "Signature", Ds);
            Element.SetAttribute("xmlns:ds", Ds);
            Element.SetAttribute("Id", id);
        }

        public XmlElement Element { get; }
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();
        public byte[] SignatureValue { get; private set; }

        /// <summary>Signs the document that uri names ("" is the whole document holding the signature).</summary>
        public void addDocument(string uri, string mimeType, Transforms transforms, DigestMethod digestMethod, bool includeContent)
        {
            // This stub ignores mimeType and includeContent and never embeds the content. In ESYA,
            // includeContent set to true places the referenced document's content inside the
            // signature.
            documentUri = uri;
            documentTransforms = transforms;
            this.digestMethod = digestMethod;
        }

        public void addKeyInfo(ECertificate certificate) => this.certificate = certificate;

        public void sign(BaseSigner signer)
        {
            var signedInfo = Add(Element, "ds", "SignedInfo", Ds);
            Add(signedInfo, "ds", "CanonicalizationMethod", Ds).SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            Add(signedInfo, "ds", "SignatureMethod", Ds).SetAttribute("Algorithm", SignedXml.XmlDsigRSASHA256Url);
            var documentReference = AddReference(signedInfo, documentUri, null, documentTransforms);
            var propertiesReference = AddReference(signedInfo, "#SignedProperties-" + id, "http://uri.etsi.org/01903#SignedProperties", null);
            var signatureValue = Add(Element, "ds", "SignatureValue", Ds);

            var x509Data = Add(Add(Element, "ds", "KeyInfo", Ds), "ds", "X509Data", Ds);
            Add(x509Data, "ds", "X509Certificate", Ds).InnerText = Convert.ToBase64String(certificate.getEncoded());

            var qualifyingProperties = Add(Add(Element, "ds", "Object", Ds), "xades", "QualifyingProperties", Xades);
            qualifyingProperties.SetAttribute("xmlns:xades", Xades);
            qualifyingProperties.SetAttribute("Target", "#" + id);
            var signedProperties = Add(qualifyingProperties, "xades", "SignedProperties", Xades);
            signedProperties.SetAttribute("Id", "SignedProperties-" + id);
            var signingTime = QualifyingProperties.SignedSignatureProperties.SigningTime ?? DateTime.Now;
            Add(Add(signedProperties, "xades", "SignedSignatureProperties", Xades), "xades", "SigningTime", Xades).InnerText =
                XmlConvert.ToString(signingTime, XmlDateTimeSerializationMode.Local);

            // The enveloped transform leaves this signature out of the document's digest.
            var document = (XmlDocument)context.Document.CloneNode(true);
            foreach (var transform in documentTransforms.Items)
                if (transform.Algorithm == TransformType.ENVELOPED.Url && document.SelectSingleNode($"//*[@Id='{id}']") is XmlNode self)
                    self.ParentNode.RemoveChild(self);
            SetDigest(documentReference, Canonicalize(document));
            SetDigest(propertiesReference, Canonicalize(signedProperties, qualifyingProperties));

            SignatureValue = signer.sign(Canonicalize(signedInfo, Element));
            signatureValue.InnerText = Convert.ToBase64String(SignatureValue);
        }

        private XmlElement AddReference(XmlElement signedInfo, string uri, string type, Transforms transforms)
        {
            var reference = Add(signedInfo, "ds", "Reference", Ds);
            if (type != null)
                reference.SetAttribute("Type", type);
            reference.SetAttribute("URI", uri);
            if (transforms != null)
            {
                var transformsElement = Add(reference, "ds", "Transforms", Ds);
                foreach (var transform in transforms.Items)
                    Add(transformsElement, "ds", "Transform", Ds).SetAttribute("Algorithm", transform.Algorithm);
            }
            Add(reference, "ds", "DigestMethod", Ds).SetAttribute("Algorithm", digestMethod.Url);
            Add(reference, "ds", "DigestValue", Ds);
            return reference;
        }

        private void SetDigest(XmlElement reference, byte[] canonical) =>
            reference["DigestValue", Ds].InnerText = Convert.ToBase64String(digestMethod.Digest(canonical));

        private XmlElement Add(XmlElement parent, string prefix, string name, string ns) =>
            (XmlElement)parent.AppendChild(context.Document.CreateElement(prefix, name, ns));

        /// <summary>
        /// Inclusive C14N of an element as a verifier sees it: on its own, with the namespace
        /// declarations (and xml:* attributes) in scope from scope and its ancestors.
        /// </summary>
        private static byte[] Canonicalize(XmlElement element, XmlElement scope)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(element.OuterXml);
            var root = document.DocumentElement;
            var defaultNamespace = true;
            for (var ancestor = scope; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    var isDefault = attribute.Name == "xmlns";
                    if (isDefault ? !defaultNamespace : attribute.Prefix != "xmlns" && attribute.Prefix != "xml")
                        continue;
                    defaultNamespace &= !isDefault;
                    if (!root.HasAttribute(attribute.Name) && !(isDefault && root.Prefix.Length == 0))
                        root.SetAttributeNode(document.CreateAttribute(attribute.Name)).Value = attribute.Value;
                }
            return Canonicalize(document);
        }

        private static byte[] Canonicalize(XmlDocument document)
        {
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(document);
            using var output = new MemoryStream();
            ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(output);
            return output.ToArray();
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model
{
    public class Transform
    {
        public Transform(Context context, string algorithm) => Algorithm = algorithm;

        public string Algorithm { get; }
    }

    public class Transforms
    {
        public Transforms(Context context)
        {
        }

        internal List<Transform> Items { get; } = new List<Transform>();

        public void addTransform(Transform transform) => Items.Add(transform);
    }
}
