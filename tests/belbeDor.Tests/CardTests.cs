/*
 * Exercises the card endpoints of the running service through ServiceFactory: listing slots,
 * opening a slot's certificate with a PIN, signing a small zipped ledger XML, and clearing the
 * selected certificate. The signing tests unzip the answer and verify its enveloped XML signature
 * with SignedXml against the certificate embedded in KeyInfo. They then compare that certificate
 * with the one the service returned. The service keeps state between calls: after Clear, a Sign
 * that reuses a certificate fetched earlier answers 422.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml;
using Xunit;

namespace belbeDor.Tests;

/// <summary>
/// Tests in the "service" collection share the ServiceFactory fixture and run one at a time. This
/// matters because GetCertificate and Clear change state held by that one service.
/// </summary>
[Collection("service")]
public class CardTests
{
    /// <summary>
    /// The measurableQuantity of 0 is where the Berat test expects the posted Size to appear. The
    /// entry text is what the tampering check alters. The ds prefix is already declared on the root
    /// element.
    /// </summary>
    private const string Defter =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<edefter:defter xmlns:edefter=\"http://www.edefter.gov.tr\" " +
        "xmlns:gl-bus=\"http://www.xbrl.org/int/gl/bus/2006-10-25\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">\n" +
        "  <gl-bus:measurableQuantity>0</gl-bus:measurableQuantity>\n  <entry>Açılış Fişi</entry>\n</edefter:defter>";

    private readonly ServiceFactory service;

    public CardTests(ServiceFactory service) => this.service = service;

    /// <summary>
    /// Posts the terminal and PIN and insists on a 200 answer. It returns the first element of the
    /// answer's array, which is later sent back unchanged as CertificateInfo.
    /// </summary>
    private async Task<JsonElement> Certificate(string terminal, string pin)
    {
        var (status, body) = await service.Post("/api/Card/GetCertificate", new { Terminal = terminal, PinCode = pin });
        Assert.Equal(200, status);
        return body[0];
    }

    /// <summary>
    /// The certificate JSON goes back exactly as GetCertificate returned it. FileType defaults to
    /// "Y". The ledger XML is UTF-8 encoded, zipped and then Base64-encoded, matching what Signed
    /// later unpacks.
    /// </summary>
    private Task<(int Status, JsonElement Body)> Sign(JsonElement certificate, string taxNumber, string fileType = "Y", string size = null, string signatureValue = null) =>
        service.Post("/api/Card/Sign", new
        {
            CertificateInfo = certificate,
            TaxNumber = taxNumber,
            FileType = fileType,
            FileName = "defter.xml",
            Size = size,
            SignatureValue = signatureValue,
            Base64stringXml = Convert.ToBase64String(Zip(Encoding.UTF8.GetBytes(Defter)))
        });

    /// <summary>
    /// The entry name matches the FileName posted by Sign. The archive is opened with leaveOpen
    /// true and disposed before ToArray, because disposing it writes the zip's central directory
    /// into the stream. Calling ToArray inside the using block would return an incomplete archive.
    /// </summary>
    private static byte[] Zip(byte[] content)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("defter.xml").Open())
            entry.Write(content);
        return stream.ToArray();
    }

    /// <summary>The zipped XML of a Sign answer, checking that it holds FileName.</summary>
    private static XmlDocument Signed(JsonElement answer)
    {
        // zipXml is Base64 in the answer, and GetBytesFromBase64 turns it back into the zip bytes.
        using var archive = new ZipArchive(new MemoryStream(answer.GetProperty("zipXml").GetBytesFromBase64()));
        // Single fails unless the archive holds exactly one entry, and that entry must keep the
        // posted file name.
        Assert.Equal("defter.xml", archive.Entries.Single().FullName);
        // PreserveWhitespace keeps the whitespace text nodes that the signature digest covered.
        // Without it, loading would drop them and CheckSignature would fail on an untouched
        // document.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(archive.Entries[0].Open());
        return document;
    }

    /// <summary>
    /// Takes the first ds:Signature, matched by namespace. It finds the certificate by the
    /// qualified tag "ds:X509Certificate", so it depends on the service using the ds prefix.
    /// Passing true to CheckSignature checks the signature alone and skips certificate chain
    /// validation, which suits test certificates.
    /// </summary>
    private static bool Verifies(XmlDocument document, out X509Certificate2 certificate)
    {
        var signature = new SignedXml(document);
        var element = (XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
        signature.LoadXml(element);
        certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(element.GetElementsByTagName("ds:X509Certificate")[0].InnerText));
        return signature.CheckSignature(certificate, true);
    }

    [Fact]
    public async Task GetSlots_lists_the_token_then_the_six_test_slots()
    {
        var slots = await service.CreateClient().GetFromJsonAsync<JsonElement>("/api/Card/GetSlots");
        var names = slots.EnumerateArray().Select(slot => slot.GetProperty("slotName").GetString()).ToList();
        // The token slot must appear somewhere in the list. Its position is not fixed, which is
        // why the names are compared only with TakeLast.
        Assert.Contains(slots.EnumerateArray(), slot => slot.GetProperty("slotID").GetUInt64() == service.TokenSlotId);
        // TakeLast(6) ignores any slots listed before the six test slots, such as the token. The
        // six names must appear in exactly this order.
        Assert.Equal(new[] { "745418_test1@test.com.pfx", "472821_test2@test.com.pfx", "878482_test3@test.com.pfx",
            "638561_testkurum01@test.com.tr.pfx", "131108_testkurum02@test.com.tr.pfx", "684416_testkurum03@test.com.tr.pfx" }, names.TakeLast(6));
    }

    [Fact]
    public async Task Test_slot_signs_an_enveloped_signature_that_verifies_against_its_certificate()
    {
        var certificate = await Certificate("745418_test1@test.com.pfx", "745418");
        var (status, answer) = await Sign(certificate, "11111111110");

        Assert.Equal(200, status);
        // No Size was posted with file type "Y", and the answer is expected to report "0.00".
        Assert.Equal("0.00", answer.GetProperty("size").GetString());
        var document = Signed(answer);
        Assert.True(Verifies(document, out var signer));
        // The serial number returned with the certificate must match the certificate embedded in
        // KeyInfo. This proves the signature was made with the selected certificate.
        Assert.Equal(certificate.GetProperty("serialNumber").GetString(), signer.SerialNumber);
        var signatureValue = document.GetElementsByTagName("ds:SignatureValue")[0].InnerText;
        // The answer's signatureValueBase64 must be the same text as the ds:SignatureValue in the
        // signed XML.
        Assert.Equal(answer.GetProperty("signatureValueBase64").GetString(), signatureValue);
        Assert.NotEmpty(document.GetElementsByTagName("xades:SigningTime")[0].InnerText);

        var entry = document.GetElementsByTagName("entry")[0];
        // Replacing 'A' with 'B' turns "Açılış Fişi" into "Bçılış Fişi". The document digest in
        // the signature then no longer matches, so verification has to fail.
        entry.InnerText = entry.InnerText.Replace('A', 'B');
        Assert.False(Verifies(document, out _));
    }

    [Fact]
    public async Task Berat_gets_the_size_and_the_defters_signature_value_before_it_is_signed()
    {
        var certificate = await Certificate("638561_testkurum01@test.com.tr.pfx", "638561");
        // File type "YB" is sent with a Size and a SignatureValue, both of which the service is
        // expected to write into the XML.
        var (status, answer) = await Sign(certificate, "1111111111", "YB", "1.25", "QUJD");

        Assert.Equal(200, status);
        var document = Signed(answer);
        // The measurableQuantity that was 0 in the posted XML now holds the posted Size of 1.25.
        Assert.Equal("1.25", document.GetElementsByTagName("gl-bus:measurableQuantity")[0].InnerText);
        // Only direct children of the root are searched. This finds the added ds:SignatureValue
        // and skips the one nested inside the new ds:Signature.
        var added = document.DocumentElement.ChildNodes.OfType<XmlElement>().Single(node => node.Name == "ds:SignatureValue");
        Assert.Equal("QUJD", added.InnerText);
        // The signature still verifies, which shows that the size and the added element were
        // written before signing and are covered by the digest.
        Assert.True(Verifies(document, out _));
    }

    [Fact]
    public async Task Wrong_pin_and_wrong_tax_number_answer_with_the_error_json()
    {
        // A wrong PIN gives 422 with the error JSON, and the first error's Detail mentions the
        // password.
        var (status, body) = await service.Post("/api/Card/GetCertificate", new { Terminal = "472821_test2@test.com.pfx", PinCode = "000000" });
        Assert.Equal(422, status);
        Assert.Equal("HATALI ISTEK", body.GetProperty("message").GetString());
        Assert.Contains("password", body.GetProperty("errors")[0].GetProperty("Detail").GetString());

        // The certificate is opened with the right PIN first, so the following 422 can only come
        // from the tax number that does not match the certificate.
        var certificate = await Certificate("472821_test2@test.com.pfx", "472821");
        (status, body) = await Sign(certificate, "33333333330");
        Assert.Equal(422, status);
        Assert.Equal("HATALI ISTEK", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Clear_forgets_the_selected_certificate()
    {
        var certificate = await Certificate("878482_test3@test.com.pfx", "878482");
        var (status, cleared) = await service.Post("/api/Card/Clear", new { });
        Assert.Equal(200, status);
        Assert.True(cleared.GetBoolean());

        (status, _) = await Sign(certificate, "33333333330");
        Assert.Equal(422, status);
    }

    [Fact]
    public async Task Token_slot_logs_in_and_signs_with_the_cards_key()
    {
        var slots = await service.CreateClient().GetFromJsonAsync<JsonElement>("/api/Card/GetSlots");
        // The token is found by its slot ID rather than by name, because its name is not fixed.
        var terminal = slots.EnumerateArray().Single(slot => slot.GetProperty("slotID").GetUInt64() == service.TokenSlotId).GetProperty("slotName").GetString();

        var (status, body) = await service.Post("/api/Card/GetCertificate", new { Terminal = terminal, PinCode = "0000" });
        Assert.Equal(422, status);
        Assert.Equal("HATALI ISTEK", body.GetProperty("message").GetString());

        var certificate = await Certificate(terminal, ServiceFactory.TokenPin);
        // The subject holds the token's tax number as its SERIALNUMBER attribute, and the same
        // number is then posted to Sign.
        Assert.Contains("SERIALNUMBER=" + ServiceFactory.TokenTaxNumber, certificate.GetProperty("subject").GetString());
        var (signed, answer) = await Sign(certificate, ServiceFactory.TokenTaxNumber);
        Assert.Equal(200, signed);
        Assert.True(Verifies(Signed(answer), out var signer));
        Assert.Equal(certificate.GetProperty("serialNumber").GetString(), signer.SerialNumber);
        // Clearing at the end keeps the token's selection from carrying over into other tests on
        // the shared service.
        Assert.True((await service.Post("/api/Card/Clear", new { })).Body.GetBoolean());
    }
}
