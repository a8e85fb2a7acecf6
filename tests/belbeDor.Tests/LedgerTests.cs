/*
 * Drives the ledger API end to end through the shared ServiceFactory host, using throwaway SQLite
 * files and Excel workbooks as the ERP data. Line and Month build voucher rows as column-to-value
 * dictionaries. Database writes those rows into a fresh SQLite file. GetLedger and FindError post
 * them with the query and date range, and the tests read the zipped CSV or the list of error codes
 * that comes back. The LucaExcel tests build a workbook in memory, upload it as a form (bare or
 * zipped), and check the converted CSV rows.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using belbeDor.ELedger.Socket.Common.Exceptions;
using Dapper;
using Microsoft.Data.Sqlite;
using OfficeOpenXml;
using Xunit;

namespace belbeDor.Tests;

/// <summary>
/// Joining the "service" collection makes every test here share one ServiceFactory, so the host and
/// its token are built once.
/// </summary>
[Collection("service")]
public class LedgerTests
{
    private const string TaxNumber = "1234567890";
    /// <summary>
    /// Column order for the SQLite table and its INSERT parameters; the insert binds values by
    /// these names, so a key missing from a line becomes NULL (LineNumber is never set).
    /// </summary>
    private static readonly string[] Columns = { "LineNumber", "EnteredBy", "EnteredDate", "EntryNumberCounter", "EntryNumber", "EntryComment",
        "MainAccountID", "MainAccountDescription", "SubAccountID", "SubAccountDescription", "Amount", "DebitCreditCode", "DocumentType",
        "DocumentTypeDescription", "DocumentNumber", "DocumentDate", "PaymentMethod", "DetailComment", "PostingDate", "DocumentReferance",
        "TaxNumber", "BranchNumber" };

    private readonly ServiceFactory service;

    public LedgerTests(ServiceFactory service) => this.service = service;

    /// <summary>
    /// Every derived field follows the counter or account, so counter 2 on account 102 yields
    /// EntryNumber "Y2", DocumentNumber "B2" and SubAccountID "102.01"; tests then overwrite single
    /// cells to break exactly one rule.
    /// </summary>
    private static Dictionary<string, object> Line(int counter, string date, string account, string code, string amount, string comment, string paymentMethod = null) =>
        new()
        {
            ["EnteredBy"] = "Muhasebe", ["EnteredDate"] = date, ["EntryNumberCounter"] = counter.ToString(), ["EntryNumber"] = "Y" + counter,
            ["EntryComment"] = comment, ["MainAccountID"] = account, ["MainAccountDescription"] = "Hesap " + account,
            ["SubAccountID"] = account + ".01", ["SubAccountDescription"] = "Alt hesap " + account, ["Amount"] = amount,
            ["DebitCreditCode"] = code, ["DocumentType"] = "other", ["DocumentTypeDescription"] = "Fatura", ["DocumentNumber"] = "B" + counter,
            ["DocumentDate"] = date, ["PaymentMethod"] = paymentMethod, ["DetailComment"] = comment, ["PostingDate"] = date,
            ["TaxNumber"] = TaxNumber, ["BranchNumber"] = "0000"
        };

    /// <summary>Two clean, balanced vouchers: the year's opening voucher and a bank collection.</summary>
    private static List<Dictionary<string, object>> Month(int month = 1) => new()
    {
        Line(1, $"2025-{month:D2}-01", "100", "D", "1000", "Açılış Fişi"),
        Line(1, $"2025-{month:D2}-01", "500", "C", "1000", "Açılış Fişi"),
        Line(2, $"2025-{month:D2}-15", "102", "D", "250.50", "Tahsilat", "EFT"),
        Line(2, $"2025-{month:D2}-15", "600", "C", "250.50", "Tahsilat")
    };

    /// <summary>A SQLite file standing in for the ERP's database, holding the lines.</summary>
    private string Database(IEnumerable<Dictionary<string, object>> lines)
    {
        // A new GUID-named file under the fixture's folder gives each call its own database, so
        // tests sharing the host never see each other's rows.
        var connectionString = $"Data Source={service.Folder}/erp-{Guid.NewGuid():N}.db";
        using var connection = new SqliteConnection(connectionString);
        // Columns are declared without types, so SQLite keeps each value as given, text here.
        connection.Execute($"CREATE TABLE lines ({string.Join(", ", Columns)})");
        foreach (var line in lines)
            connection.Execute($"INSERT INTO lines VALUES ({string.Join(", ", Columns.Select(column => "@" + column))})",
                Columns.ToDictionary(column => column, column => line.GetValueOrDefault(column)));
        // Only the connection string is returned; disposing the connection leaves the file behind
        // for the service to open.
        return connectionString;
    }

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The body is a base64 zip; the named entry must exist, and splitting on CRLF with empty
    /// entries removed drops the trailing line break.
    /// </summary>
    private static string[] Csv(string base64Zip, string entryName)
    {
        using var archive = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64Zip)));
        using var reader = new StreamReader(archive.GetEntry(entryName)!.Open());
        return reader.ReadToEnd().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Adds a February line (counter 3) to January's two vouchers so the test can see the January 1
    /// to January 31 range exclude it.
    /// </summary>
    private Task<(int Status, JsonElement Body)> GetLedger(string databaseName)
    {
        var lines = Month();
        lines.Add(Line(3, "2025-02-03", "100", "D", "5", "Şubat"));
        // The first query returns the given name only if the service replaces the quoted
        // '@TaxNumber' text with the request's tax number before running it; otherwise the WHERE
        // compares two different strings and no row comes back.
        return service.Post("/api/Ledger/GetLedger", new
        {
            CompanyErpSettingField = new
            {
                LedgerQueryBase64 = new[]
                {
                    new { Name = "Veritabanı Sorgula", QueryBase64String = Base64($"SELECT '{databaseName}' AS DatabaseName WHERE '@TaxNumber' = '{TaxNumber}'") },
                    new { Name = "Defter Sorgusu", QueryBase64String = Base64("SELECT * FROM @Table WHERE EnteredDate BETWEEN @StartDate AND @EndDate ORDER BY EntryNumberCounter") }
                },
                TaxNumber, BranchNumber = "0000", ConnectionString = Database(lines),
                StartDate = new DateTime(2025, 1, 1), EndDate = new DateTime(2025, 1, 31),
                fieldList = new[] { new { Key = "@Table", Value = "lines" } }
            }
        });
    }

    [Fact]
    public async Task GetLedger_zips_the_periods_lines_as_csv()
    {
        // "erp-" is a prefix of the generated SQLite file name and so appears in the connection
        // string, whereas "baska_sirket" in the next test does not.
        var (status, body) = await GetLedger("erp-");

        Assert.Equal(200, status);
        // The zip entry is named after the period's start date.
        var csv = Csv(body.GetString(), "2025-01-01.csv");
        Assert.StartsWith("\uFEFFLineNumber;EnteredBy;EnteredDate;EntryNumberCounter;EntryNumber;", csv[0]);
        // Header plus the four January lines; the February line falls outside the range.
        Assert.Equal(5, csv.Length);
        // Index 3 is the first line of voucher Y2. The amount comes back as "250,50" with a comma,
        // and the row has more fields than Columns, so the export layout differs from the table's.
        Assert.Equal(";Muhasebe;2025-01-15;2;Y2;Tahsilat;102;Hesap 102;102.01;Alt hesap 102;250,50;;;;;;;D;other;Fatura;B2;2025-01-15;EFT;Tahsilat;2025-01-15;;1234567890;0000", csv[3]);
    }

    [Fact]
    public async Task GetLedger_refuses_a_database_that_is_not_the_connections()
    {
        var (status, body) = await GetLedger("baska_sirket");

        Assert.Equal(500, status);
        Assert.Equal("Veritabanı eşleşmiyor.", body.GetProperty("errors")[0].GetProperty("Detail").GetString());
    }

    /// <summary>
    /// Posting dates are matched against the period of the given year; every call asserts 200, so
    /// rule breaks arrive as a JSON array, not an error status.
    /// </summary>
    private async Task<List<(int Code, string EntryNumber, string Title)>> FindError(List<Dictionary<string, object>> lines, string period = "01", int lineCount = 100)
    {
        var (status, body) = await service.Post("/api/Ledger/FindError", new
        {
            QueryBase64String = Base64("SELECT * FROM @Table WHERE PostingDate BETWEEN @StartDate AND @EndDate ORDER BY EntryNumberCounter"),
            ConnectionString = Database(lines), Period = period, Year = "2025", TaxNumber, BranchNumber = "0000", IsBranch = true,
            fieldList = new[] { new { Key = "@Table", Value = "lines" } },
            FiscalYearStart = new DateTime(2025, 1, 1), FiscalYearEnd = new DateTime(2025, 12, 31, 23, 59, 59),
            PaymentMethodControl = true, LineCount = lineCount
        });
        Assert.Equal(200, status);
        // Each error is reduced to its code, voucher number and title.
        return body.EnumerateArray().Select(error => (error.GetProperty("code").GetInt32(), error.GetProperty("entryNumber").GetString(), error.GetProperty("title").GetString())).ToList();
    }

    [Fact]
    public async Task FindError_finds_nothing_in_clean_balanced_vouchers()
    {
        // Month's two vouchers each balance, debit 1000 against credit 1000 and 250.50 against
        // 250.50, so any error here would be a false alarm.
        Assert.Empty(await FindError(Month()));
    }

    [Theory]
    [InlineData(2, "Amount", "300", ErrorCodes.UnbalancedDebitCreditTotal)]
    [InlineData(2, "TaxNumber", "1111111111", ErrorCodes.InvalidTaxNumber)]
    [InlineData(2, "BranchNumber", "0001", ErrorCodes.InvalidBranchNumber)]
    [InlineData(2, "PaymentMethod", null, ErrorCodes.MissingPaymentMethod)]
    [InlineData(3, "PaymentMethod", "NAKİT", ErrorCodes.DuplicatePaymentType)]
    [InlineData(2, "EnteredBy", "AB", ErrorCodes.MissingEnteredBy)]
    [InlineData(2, "MainAccountID", "12", ErrorCodes.MissingMainAccountID)]
    [InlineData(2, "MainAccountID", "1O2", ErrorCodes.InvalidMainAccountIDFormat)]
    [InlineData(2, "DebitCreditCode", null, ErrorCodes.MissingDebitCreditCode)]
    [InlineData(2, "DebitCreditCode", "B", ErrorCodes.InvalidDebitCreditCodeFormat)]
    [InlineData(2, "SubAccountID", null, ErrorCodes.MissingSubAccountID)]
    [InlineData(2, "SubAccountID", "120.01", ErrorCodes.InvalidSubAccountIDFormat)]
    [InlineData(2, "SubAccountID", "10", ErrorCodes.InvalidSubAccountIDFormat)]
    [InlineData(2, "SubAccountDescription", "", ErrorCodes.MissingSubAccountDescription)]
    [InlineData(2, "MainAccountDescription", "", ErrorCodes.MissingMainAccountDescription)]
    [InlineData(2, "Amount", "0", ErrorCodes.InvalidAmountFormat)]
    [InlineData(2, "DocumentType", "", ErrorCodes.MissingDocumentType, ErrorCodes.InvalidDocumentType)]
    [InlineData(2, "DocumentNumber", "", ErrorCodes.InvalidDocumentTypeFormat, ErrorCodes.InvalidDocumentNumber)]
    [InlineData(2, "DocumentNumber", "B9", ErrorCodes.DuplicateDocumentNumbers)]
    [InlineData(2, "DocumentType", "invoice", ErrorCodes.DuplicateDocumentType)]
    [InlineData(2, "DocumentTypeDescription", null, ErrorCodes.MissingDocumentTypeDescription)]
    [InlineData(2, "DocumentDate", "2025-01-26", ErrorCodes.InvalidTransactionDate)]
    [InlineData(2, "EnteredDate", "2025-02-01", ErrorCodes.InvalidDocumentFiscalPeriod)]
    [InlineData(2, "EnteredDate", "2024-12-31", ErrorCodes.FistalYearDoesNotMatchEnteredDate)]
    [InlineData(0, "DetailComment", "Devir", ErrorCodes.InvalidFirstMonthFirstItemDescription)]
    public async Task FindError_names_the_rule_a_line_breaks(int line, string column, string value, params ErrorCodes[] expected)
    {
        // Month returns new dictionaries on each call, so editing one row cannot leak into other
        // cases.
        var lines = Month();
        lines[line][column] = value;

        var errors = await FindError(lines);

        foreach (var code in expected)
        {
            // Each expected code must appear exactly once, so a rule reported for both lines of a
            // voucher would fail the test.
            var error = Assert.Single(errors, error => error.Code == (int)code);
            Assert.Equal(line < 2 ? "Y1" : "Y2", error.EntryNumber);
            Assert.False(string.IsNullOrEmpty(error.Title));
        }
    }

    [Fact]
    public async Task FindError_checks_voucher_counters_order_and_line_count()
    {
        var lines = Month();
        // Counter 2 becomes 3 and counter 1 stays 1, leaving a gap after Y1 that should be
        // reported on Y2.
        lines.ForEach(line => line["EntryNumberCounter"] = line["EntryNumberCounter"] == "2" ? "3" : "1");
        Assert.Contains(await FindError(lines), error => error.Code == (int)ErrorCodes.InvalidVoucherOrder && error.EntryNumber == "Y2");
        // A non-numeric counter on both Y2 lines.
        lines[2]["EntryNumberCounter"] = lines[3]["EntryNumberCounter"] = "2a";
        Assert.Contains(await FindError(lines), error => error.Code == (int)ErrorCodes.InvalidEntryNumberCounter && error.EntryNumber == "Y2");
        // With period "02" the January rows fall outside the query, and the only expected error is
        // InvalidEntryNumberCounter under entry number "0000".
        Assert.Equal(new[] { ((int)ErrorCodes.InvalidEntryNumberCounter, "0000") }, (await FindError(Month(), "02")).Select(error => (error.Code, error.EntryNumber)));

        // With a limit of one line per voucher, each two-line voucher is reported once, Y1 before
        // Y2.
        Assert.Equal(new[] { "Y1", "Y2" }, (await FindError(Month(), lineCount: 1)).Where(error => error.Code == (int)ErrorCodes.InvalidProductCount).Select(error => error.EntryNumber));
        // Dropping the fourth row leaves Y2 with a single line.
        Assert.Contains(await FindError(Month().Take(3).ToList()), error => error.Code == (int)ErrorCodes.TooFewProducts && error.EntryNumber == "Y2");
    }

    [Fact]
    public async Task FindError_wants_the_closing_voucher_last_in_the_last_month()
    {
        var lines = Month(12);
        lines.ForEach(line => line["DetailComment"] = "Kapanış Fişi");
        lines[0]["PaymentMethod"] = "NAKİT";
        Assert.Empty(await FindError(lines, "12"));

        // Once the last line's comment changes, the closing text is no longer on the month's last
        // item.
        lines[3]["DetailComment"] = "Tahsilat";
        Assert.Contains(await FindError(lines, "12"), error => error.Code == (int)ErrorCodes.InvalidLastMonthLastItemDescription && error.EntryNumber == "Y2");
    }

    /// <summary>A Luca export: account, its name, date, voucher counter and number, document number and date, sub-account, its name, comment, debit, credit.</summary>
    private static byte[] LucaExcel()
    {
        // The rows are out of voucher order (Y2 before Y1) and end with a "Toplam:" totals row, so
        // the conversion has to sort and skip.
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("Muavin");
        // Dates are stored as OLE Automation numbers, and date - 14 gives 2025-01-01 for voucher
        // Y1, which has no document number or date.
        var date = new DateTime(2025, 1, 15).ToOADate();
        object[][] rows =
        {
            new object[] { "Hesap", "Hesap Adı", "Tarih", "Fiş No", "Yevmiye No", "Evrak No", "Evrak Tarihi", "Alt Hesap", "Alt Hesap Adı", "Açıklama", "Borç", "Alacak" },
            new object[] { "102", "BANKALAR", date, 2, "Y2", "B7", date, "102.01", "Banka", "Tahsilat", 250, 0 },
            new object[] { "600", "YURT İÇİ SATIŞLAR", date, 2, "Y2", "B7", date, "600.01", "Satış", "Tahsilat", 0, 250 },
            new object[] { "100", "KASA", date - 14, 1, "Y1", null, null, "100.01", "Kasa", "Devir", 1000, 0 },
            new object[] { "500", "SERMAYE", date - 14, 1, "Y1", null, null, "500.01", "Sermaye", "Devir", 0, 1000 },
            new object[] { "Toplam:", null, null, null, null, null, null, null, null, null, 1250, 1250 }
        };
        // EPPlus cells are 1-based, hence the +1 on row and column.
        for (var row = 0; row < rows.Length; row++)
            for (var column = 0; column < 12; column++)
                sheet.Cells[row + 1, column + 1].Value = rows[row][column];
        return package.GetAsByteArray();
    }

    private async Task<string[][]> LucaExcelConvert(string fileName, byte[] file, string period)
    {
        // The form field names Excel, TaxNumber and Period are what the endpoint binds; the file
        // name carries the extension (.xlsx or .zip).
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(file), "Excel", fileName },
            { new StringContent(TaxNumber), "TaxNumber" },
            { new StringContent(period), "Period" }
        };
        var response = await service.CreateClient().PostAsync("/api/Ledger/LucaExcelConvert", form);
        Assert.Equal(200, (int)response.StatusCode);
        // The response is a JSON string holding a base64 zip with "dosya.csv"; Skip(1) drops its
        // header row.
        return Csv(await response.Content.ReadFromJsonAsync<string>(), "dosya.csv").Skip(1).Select(row => row.Split(';')).ToArray();
    }

    [Fact]
    public async Task LucaExcelConvert_orders_the_lines_by_voucher_and_marks_the_opening_voucher()
    {
        var rows = await LucaExcelConvert("muavin.xlsx", LucaExcel(), "01");

        // Index 3 is EntryNumberCounter; four rows in 1,1,2,2 order show the totals row dropped
        // and the vouchers sorted.
        Assert.Equal(new[] { "1", "1", "2", "2" }, rows.Select(row => row[3]));
        // The first row is KASA's debit of 1000 with EnteredBy set to "Luca"; the debit column
        // being non-zero gives code D.
        Assert.Equal(new[] { "Luca", "100", "KASA", "1000", "D" }, new[] { rows[0][1], rows[0][6], rows[0][7], rows[0][10], rows[0][11] });
        // In period 01 the first voucher's "Devir" becomes "Açılış Fişi" in both EntryComment (5)
        // and DetailComment (17), while Y2 keeps "Tahsilat".
        Assert.Equal(new[] { "Açılış Fişi", "Açılış Fişi", "Tahsilat" }, new[] { rows[1][5], rows[1][17], rows[2][5] });
        // The credit line gets code C, DocumentType "other", the Excel document number B7, and the
        // tax number sent in the form at index 20.
        Assert.Equal(new[] { "250", "C", "other", "B7", "1234567890" }, new[] { rows[3][10], rows[3][11], rows[3][12], rows[3][14], rows[3][20] });
    }

    [Fact]
    public async Task LucaExcelConvert_reads_a_zipped_export_and_marks_the_closing_voucher_in_december()
    {
        using var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and disposal
        // must happen before ToArray so the zip's closing records are written.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("muavin.xlsx").Open())
            entry.Write(LucaExcel());

        var rows = await LucaExcelConvert("muavin.zip", zip.ToArray(), "12");

        // In December the opening voucher keeps "Devir" and the last voucher, Y2, is rewritten as
        // "Kapanış Fişi".
        Assert.Equal(new[] { "Devir", "Devir", "Kapanış Fişi", "Kapanış Fişi" }, rows.Select(row => row[5]));
    }
}
