/*
 * Builds a ledger export from SQL templates stored base64-encoded in CompanyErpSettingField. An
 * optional "Veritabanı Sorgula" template is run first to confirm that the database it reports
 * appears in the connection string. Then the required "Defter Sorgusu" template is filled with the
 * date range and field values, and run through ILedgerRepository. Each returned row is written as
 * a semicolon-separated CSV record in a single zip entry, and the zip bytes are returned as a
 * base64 string.
 */
using CsvHelper.Configuration;
using CsvHelper;
using MediatR;
using Microsoft.Extensions.Configuration;
using belbeDor.ELedger.Socket.Common.Entities;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Entities;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FluentValidation;


namespace belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.GetLedger
{
    public class GetLedgerQuery : IRequest<string>
    {
        public CompanyErpSettingField CompanyErpSettingField { get; set; }

        /// <summary>
        /// MediatR handler. It keeps no state between calls beyond the injected repository and
        /// logger.
        /// </summary>
        public class GetLedgerQueryHandler : IRequestHandler<GetLedgerQuery, string>
        {
            private readonly ILedgerRepository ledgerRepository;
            private readonly ILogger<GetLedgerQuery> logger;

            public GetLedgerQueryHandler(ILedgerRepository ledgerRepository, ILogger<GetLedgerQuery> logger)
            {
                this.ledgerRepository = ledgerRepository;
                this.logger = logger;
            }

            public async Task<string> Handle(GetLedgerQuery request, CancellationToken cancellationToken)
            {

                var QueryHeader = request.CompanyErpSettingField.LedgerQueryBase64.FirstOrDefault(x => x.Name == "Veritabanı Sorgula");
                var QueryBase64HeaderString = QueryHeader?.QueryBase64String;
                // The database check runs only when the check template exists and has a base64
                // string. Otherwise it is skipped without error.
                if (QueryBase64HeaderString != null)
                {
                    var DatabaseBytes = Convert.FromBase64String(QueryBase64HeaderString);
                    var DatabaseQuery = Encoding.UTF8.GetString(DatabaseBytes);

                    // @TaxNumber is replaced first, then each fieldList key in enumeration order.
                    // Values are spliced into the SQL text as they are.
                    var DatabaseQuerys = DatabaseQuery.Replace("@TaxNumber", request.CompanyErpSettingField.TaxNumber);
                    foreach (var item in request.CompanyErpSettingField.fieldList)
                    {
                        DatabaseQuerys = DatabaseQuerys.Replace(item.Key, item.Value);
                    }
                    var DatabaseModel = await ledgerRepository.GetDatabase(request.CompanyErpSettingField.ConnectionString, DatabaseQuerys);
                    // Both a null result and a name mismatch end in the same exception.
                    if (DatabaseModel == null)
                    {
                        throw new Exception("Veritabanı eşleşmiyor.");
                    }
                    // The reported database name must occur in the connection string, with case
                    // ignored. For example, the name "Accounts" matches a connection string
                    // containing "Database=ACCOUNTS". A null connection string is treated as
                    // empty.
                    if ((request.CompanyErpSettingField.ConnectionString ?? string.Empty).Contains(DatabaseModel.DatabaseName, StringComparison.OrdinalIgnoreCase) == false)
                    {
                        throw new Exception("Veritabanı eşleşmiyor.");
                    }
                }

                // Query ekleme
                var MainQueryBase64 = request.CompanyErpSettingField.LedgerQueryBase64.FirstOrDefault(x => x.Name == "Defter Sorgusu").QueryBase64String;
                // The main template is required. If no entry has that name, FirstOrDefault yields
                // null and reading QueryBase64String throws a NullReferenceException.
                var MainQueryBytes = Convert.FromBase64String(MainQueryBase64);
                var MainQueryText = Encoding.UTF8.GetString(MainQueryBytes);
                var StartDate = request.CompanyErpSettingField.StartDate;
                var EndDate = request.CompanyErpSettingField.EndDate;

                // Dates are spliced in as quoted yyyy-MM-dd literals, replacing @StartDate and
                // @EndDate. After that, the same fieldList replacements used for the check query
                // are applied.
                var MainQuery = MainQueryText
                .Replace("@StartDate", $"'{StartDate:yyyy-MM-dd}'")
                .Replace("@EndDate", $"'{EndDate:yyyy-MM-dd}'");
                foreach (var item in request.CompanyErpSettingField.fieldList)
                {
                    MainQuery = MainQuery.Replace(item.Key, item.Value);
                }
                var model = await ledgerRepository.GetModel(request.CompanyErpSettingField.ConnectionString, MainQuery);

                // CSV dosyası olarak zip'e eklenecek
                var defaultDate = new DateTime(1900, 1, 1);

                using (var csvMemoryStream = new MemoryStream())
                {
                    // leaveOpen is true so csvMemoryStream stays usable after the archive is
                    // disposed. Disposing the archive at the end of this block writes the zip's
                    // central directory, which must happen before the bytes are read.
                    using (var zip = new ZipArchive(csvMemoryStream, ZipArchiveMode.Create, true))
                    {
                        // The single entry is named after StartDate in yyyy-MM-dd form.
                        var csvEntry = zip.CreateEntry($"{StartDate:yyyy-MM-dd}.csv", CompressionLevel.Fastest);
                        using (var entryStream = csvEntry.Open())
                        using (var streamWriter = new StreamWriter(entryStream, new UTF8Encoding(true)))
                        using (var csv = new CsvWriter(streamWriter, new CsvConfiguration(CultureInfo.CurrentCulture) { Delimiter = ";" }))
                        {
                            // Başlık satırı ekleme
                            WriteCsvHeader(csv);

                            //// Liste üzerindeki verileri döngü içerisinde üzerinde gez
                            foreach (var item in model)
                            {
                                // The write order must match WriteCsvHeader column for column: 28
                                // fields per record.
                                csv.WriteField(item.LineNumber);
                                csv.WriteField(item.EnteredBy);
                                csv.WriteField(item.EnteredDate.ToString("yyyy-MM-dd"));
                                csv.WriteField(item.EntryNumberCounter);
                                csv.WriteField(item.EntryNumber);
                                csv.WriteField(CleanText(item.EntryComment));
                                csv.WriteField(item.MainAccountID);
                                csv.WriteField(CleanText(item.MainAccountDescription));
                                csv.WriteField(item.SubAccountID);
                                csv.WriteField(CleanText(item.SubAccountDescription));
                                // Amounts use Turkish formatting, so the decimal separator is a
                                // comma. For example, 1234.5 is written as "1234,5".
                                csv.WriteField(item.Amount.ToString(new CultureInfo("tr-TR")));
                                // The six AO columns are written empty on every row.
                                csv.WriteField("");
                                csv.WriteField("");
                                csv.WriteField("");
                                csv.WriteField("");
                                csv.WriteField("");
                                csv.WriteField("");
                                csv.WriteField(item.DebitCreditCode);
                                csv.WriteField(item.DocumentType);
                                csv.WriteField(CleanText(item.DocumentTypeDescription));
                                csv.WriteField(CleanText(item.DocumentNumber));
                                // A null DocumentDate, or one equal to the defaultDate sentinel,
                                // is written as an empty field.
                                csv.WriteField(item.DocumentDate == defaultDate ? "" : item.DocumentDate?.ToString("yyyy-MM-dd") ?? "");
                                csv.WriteField(item.PaymentMethod);
                                csv.WriteField(CleanText(item.DetailComment));
                                csv.WriteField(item.PostingDate?.ToString("yyyy-MM-dd") ?? "");
                                csv.WriteField(CleanText(item.DocumentReferance));
                                csv.WriteField(request.CompanyErpSettingField.TaxNumber);
                                // A null PostingDate or BranchNumber also becomes an empty field,
                                // so the column count never changes.
                                csv.WriteField(request.CompanyErpSettingField.BranchNumber ?? "");
                                csv.NextRecord();
                            }

                            // Flushing pushes buffered text into the entry stream before the
                            // writers and the entry are disposed.
                            streamWriter.Flush();
                        }
                    }

                    // Zip stream'ini sıfırla
                    csvMemoryStream.Position = 0;

                    // Zip dosyasını Base64 string olarak kaydet
                    byte[] csvFileBytesFinal = csvMemoryStream.ToArray();

                    // ToArray copies the whole buffer regardless of Position, so the result is the
                    // complete zip archive.
                    return Convert.ToBase64String(csvFileBytesFinal);
                }
            }

            /// <summary>
            /// Writes the 28 column names as the first record, in the same order as the row fields
            /// in Handle.
            /// </summary>
            private void WriteCsvHeader(CsvWriter csv)
            {
                csv.WriteField("LineNumber");
                csv.WriteField("EnteredBy");
                csv.WriteField("EnteredDate");
                csv.WriteField("EntryNumberCounter");
                csv.WriteField("EntryNumber");
                csv.WriteField("EntryComment");
                csv.WriteField("MainAccountID");
                csv.WriteField("MainAccountDescription");
                csv.WriteField("SubAccountID");
                csv.WriteField("SubAccountDescription");
                csv.WriteField("Amount");
                csv.WriteField("AOAmount");
                csv.WriteField("AOCurrency");
                csv.WriteField("AOExchangeRate");
                csv.WriteField("AOExchangeRateComment");
                csv.WriteField("AOExchangeRateDate");
                csv.WriteField("AOExchangeRateSource");
                csv.WriteField("DebitCreditCode");
                csv.WriteField("DocumentType");
                csv.WriteField("DocumentTypeDescription");
                csv.WriteField("DocumentNumber");
                csv.WriteField("DocumentDate");
                csv.WriteField("PaymentMethod");
                csv.WriteField("DetailComment");
                csv.WriteField("PostingDate");
                csv.WriteField("DocumentReferance");
                csv.WriteField("TaxNumber");
                csv.WriteField("BranchNumber");
                csv.NextRecord();
            }

            /// <summary>
            /// Removes carriage returns and line feeds so each ledger line stays on one CSV line.
            /// Null or empty input returns an empty string.
            /// </summary>
            private string CleanText(string input)
            {
                if (!string.IsNullOrEmpty(input))
                {
                    return input.Replace("\r", "").Replace("\n", "");
                }
                return "";
            }
        }
    }

}
