/*
 * Converts an uploaded ledger spreadsheet, either an .xlsx file or a .zip holding one, into a
 * semicolon-separated CSV and returns that CSV zipped and Base64-encoded. The MediatR handler
 * reads the first worksheet into a column-major grid of strings and turns each data row into a
 * LedgerLine. It then relabels opening and closing entries according to the requested period,
 * sorts the lines by entry counter and writes one CSV record per line. TaxNumber is copied into
 * every record, while Period only steers the opening and closing labels.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using OfficeOpenXml;
using System.IO.Compression;
using System.Text;

namespace belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.LucaExcelConvert
{
    /// <summary>
    /// Request sent through MediatR; the string response is the Base64 text of a zip archive
    /// holding the generated CSV.
    /// </summary>
    public class LucaExcelConvertQuery : IRequest<string>
    {
        public IFormFile Excel { get; set; }
        public string? TaxNumber { get; set; }
        public string? Period { get; set; }

        /// <summary>
        /// Stateless handler: all work happens inside Handle, and nothing is kept between requests.
        /// </summary>
        public class LucaExcelConvertQueryHandler : IRequestHandler<LucaExcelConvertQuery, string>
        {
            /// <summary>
            /// Runs synchronously despite the async signature, since nothing is awaited, and the
            /// cancellation token is not consulted.
            /// </summary>
            public async Task<string> Handle(LucaExcelConvertQuery request, CancellationToken cancellationToken)
            {
                // The extension check is case-sensitive, so a file named ".ZIP" falls to the else
                // branch and is read as a bare workbook.
                var extension = Path.GetExtension(request.Excel.FileName);
                // Column-major grid: worksheetValues[c][r] holds the text of column c+1, row r+1,
                // so row index 0 is the sheet's header row.
                var worksheetValues = new List<List<string>>();
                if(extension == ".zip")
                {
                    using (var stream = request.Excel.OpenReadStream())
                    using (var archive = new ZipArchive(stream))
                    {
                        // Only the first entry ending in .xlsx is used, matched
                        // case-insensitively; if none exists the grid stays empty.
                        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase));

                        if (entry != null)
                        {
                            using (var entryStream = entry.Open())
                            using (var memoryStream = new MemoryStream())
                            {
                                entryStream.CopyTo(memoryStream);
                                // CopyTo leaves the position at the end, so it is rewound before
                                // ExcelPackage reads the workbook from the start.
                                memoryStream.Position = 0;

                                using (ExcelPackage package = new ExcelPackage(memoryStream))
                                {
                                    var worksheet = package.Workbook.Worksheets.FirstOrDefault();

                                    if (worksheet != null)
                                    {
                                        // Dimension is the used range, so trailing empty rows and
                                        // columns outside it are not read.
                                        var rowCount = worksheet.Dimension.End.Row;
                                        var colCount = worksheet.Dimension.End.Column;

                                        // Columns form the outer loop so that each inner list is
                                        // one whole column, matching the grid's indexing.
                                        for (int col = 1; col <= colCount; col++)
                                        {
                                            var colValues = new List<string>();

                                            for (int row = 1; row <= rowCount; row++)
                                            {
                                                // Empty cells become null rather than an empty
                                                // string, which the IsNullOrEmpty checks below rely
                                                // on.
                                                colValues.Add(worksheet.Cells[row, col].Value?.ToString());
                                            }

                                            worksheetValues.Add(colValues);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Any upload that is not named .zip is treated as an Excel workbook, with the
                    // same first-worksheet extraction as the zip branch.
                    using (var memoryStream = new MemoryStream())
                    {
                        request.Excel.CopyTo(memoryStream);
                        using (ExcelPackage package = new ExcelPackage(memoryStream))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();

                            if (worksheet != null)
                            {
                                var rowCount = worksheet.Dimension.End.Row;
                                var colCount = worksheet.Dimension.End.Column;

                                for (int col = 1; col <= colCount; col++)
                                {
                                    var colValues = new List<string>();

                                    for (int row = 1; row <= rowCount; row++)
                                    {
                                        colValues.Add(worksheet.Cells[row, col].Value?.ToString());
                                    }

                                    worksheetValues.Add(colValues);
                                }
                            }
                        }
                    }
                }
                List<Entities.LedgerLine> lines = new List<Entities.LedgerLine>();
                // Starts at row index 1 to skip the header row; column 0 sets the row count, and
                // all columns share the same length from the loop above.
                for (int i = 1; i < worksheetValues[0].Count(); i++)
                {

                    // Keeps only rows with an account code in column 0, and drops total rows
                    // ("Toplam:") and carried-forward rows ("NAKLİ YEKÜN" in the comment column).
                    if (!string.IsNullOrEmpty(worksheetValues[0][i]) && worksheetValues[0][i] != "Toplam:" && worksheetValues[9][i] != "NAKLİ YEKÜN")
                    {
                        if (!string.IsNullOrEmpty(worksheetValues[9][i]))
                        {
                            // Semicolons in the comment text become commas, since ";" is the
                            // delimiter of the CSV written below.
                            worksheetValues[9][i] = worksheetValues[9][i].Replace(";", ",");
                        }
                        // Column mapping: 0/1 main account, 2 entry date as an OLE serial, 3 entry
                        // counter, 4 entry number, 5 document number, 6 document date, 7/8
                        // sub-account, 9 comment, 10 debit, 11 credit. A debit of exactly "0"
                        // selects the credit column and code "C"; otherwise the debit is used with
                        // "D". A blank date cell converts to 0, and FromOADate(0) yields
                        // 1899-12-30.
                        Entities.LedgerLine line = new Entities.LedgerLine
                        {
                            EnteredBy = "Luca",
                            MainAccountID = worksheetValues[0][i],
                            MainAccountDescription = worksheetValues[1][i],
                            EnteredDate = DateTime.FromOADate(Convert.ToInt32(worksheetValues[2][i])),
                            EntryNumber = worksheetValues[4][i],
                            EntryNumberCounter = worksheetValues[3][i],
                            DocumentNumber = worksheetValues[5][i],
                            DocumentDate = DateTime.FromOADate(Convert.ToInt32(worksheetValues[6][i])),
                            SubAccountID = worksheetValues[7][i],
                            SubAccountDescription = worksheetValues[8][i],
                            DocumentTypeDescription = string.IsNullOrEmpty(worksheetValues[5][i]) ? null : worksheetValues[5][i],
                            DetailComment = worksheetValues[9][i],
                            Amount = Convert.ToDecimal(worksheetValues[10][i] == "0" ? worksheetValues[11][i] : worksheetValues[10][i]),
                            DebitCreditCode = worksheetValues[10][i] == "0" ? "C" : "D",
                            EntryComment = worksheetValues[9][i],
                        };
                        // A row with a real document date, meaning not serial 0, but no document
                        // number borrows the entry number as its document number. The DocumentType
                        // it tests still holds the entity's initial value here, because
                        // DocumentType is only assigned further down.
                        if (DateTime.FromOADate(Convert.ToInt32(worksheetValues[6][i])) != new DateTime(1899, 12, 30) && string.IsNullOrEmpty(worksheetValues[5][i]) && line.DocumentType != "Kapanış Fişi")
                        {
                            line.DocumentNumber = line.EntryNumber;
                        }
                        // In period "01", every line of entry counter 1 is labelled as the opening
                        // entry, overwriting the comment text.
                        if(request.Period == "01" && line.EntryNumberCounter == "1")
                        {
                            line.EntryComment = "Açılış Fişi";
                            line.DetailComment = "Açılış Fişi";
                        }
                        if(request.Period == "12")
                        {
                            // Collects every numeric counter in column 3 except the header,
                            // including rows skipped by the filter above; it is rebuilt for each
                            // row. int.Parse throws on a non-numeric counter.
                            var counterList = worksheetValues[3].Where((x, index) => !string.IsNullOrWhiteSpace(x) && index != 0).Select(int.Parse).ToList();
                            // The highest counter in the sheet marks the closing entry, so in
                            // period "12" all lines with that counter get the closing label.
                            if(counterList.Max().ToString().Equals(line.EntryNumberCounter))
                            {
                                line.EntryComment = "Kapanış Fişi";
                                line.DetailComment = "Kapanış Fişi";
                            }
                        }
                        // Any line with a document number is typed "other". If the sheet gave no
                        // document number or description, the description falls back to the entry
                        // number, as the document number did above.
                        if (!string.IsNullOrEmpty(line.DocumentNumber))
                        {
                            line.DocumentType = "other";
                            if (string.IsNullOrEmpty(line.DocumentTypeDescription))
                            {
                                line.DocumentTypeDescription = line.EntryNumber;
                            }
                        }
                        lines.Add(line);
                    }
                }
                // Sorts numerically by entry counter, so 10 follows 9 instead of 1. OrderBy is
                // stable, so lines of one entry keep their sheet order.
                lines = lines.OrderBy(x => Convert.ToInt32(x.EntryNumberCounter)).ToList();
                using (MemoryStream stream = new MemoryStream())
                {
                    // UTF8Encoding(true) writes a byte-order mark ahead of the CSV.
                    using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(true)))
                    {
                        // CurrentCulture formats the amounts and dates, so the decimal separator
                        // and date layout depend on the server's culture settings.
                        using (CsvHelper.CsvWriter writer = new CsvHelper.CsvWriter(streamWriter, new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.CurrentCulture) { Delimiter = ";" }, false))
                        {
                            // Header of 22 columns; each record below must write exactly these
                            // fields in this order.
                            writer.WriteField("LineNumber");
                            writer.WriteField("EnteredBy");
                            writer.WriteField("EnteredDate");
                            writer.WriteField("EntryNumberCounter");
                            writer.WriteField("EntryNumber");
                            writer.WriteField("EntryComment");
                            writer.WriteField("MainAccountID");
                            writer.WriteField("MainAccountDescription");
                            writer.WriteField("SubAccountID");
                            writer.WriteField("SubAccountDescription");
                            writer.WriteField("Amount");
                            writer.WriteField("DebitCreditCode");
                            writer.WriteField("DocumentType");
                            writer.WriteField("DocumentTypeDescription");
                            writer.WriteField("DocumentNumber");
                            writer.WriteField("DocumentDate");
                            writer.WriteField("PaymentMethod");
                            writer.WriteField("DetailComment");
                            writer.WriteField("PostingDate");
                            writer.WriteField("DocumentReferance");
                            writer.WriteField("TaxNumber");
                            writer.WriteField("BranchNumber");
                            writer.NextRecord();
                            foreach (Entities.LedgerLine line in lines)
                            {
                                // Line breaks are stripped from free-text fields so that each
                                // ledger line stays on a single physical CSV line.
                                if(line.SubAccountDescription != null)
                                {
                                    line.SubAccountDescription = line.SubAccountDescription.Replace("\n", "").Replace("\r", "");
                                }
                                if (line.DetailComment != null)
                                {
                                    line.DetailComment = line.DetailComment.Replace("\n", "").Replace("\r", "");
                                }
                                if (line.EntryComment != null)
                                {
                                    line.EntryComment = line.EntryComment.Replace("\n", "").Replace("\r", "");
                                }
                                if (line.DocumentTypeDescription != null)
                                {
                                    line.DocumentTypeDescription = line.DocumentTypeDescription.Replace("\n", "").Replace("\r", "");
                                }
                                if (line.MainAccountDescription != null)
                                {
                                    line.MainAccountDescription = line.MainAccountDescription.Replace("\n", "").Replace("\r", "");
                                }
                                // LineNumber, PaymentMethod, PostingDate and DocumentReferance are
                                // never set in this handler, so they carry the entity's initial
                                // values.
                                writer.WriteField(line.LineNumber);
                                writer.WriteField(line.EnteredBy);
                                writer.WriteField(line.EnteredDate);
                                writer.WriteField(line.EntryNumberCounter);
                                writer.WriteField(line.EntryNumber);
                                writer.WriteField(line.EntryComment);
                                writer.WriteField(line.MainAccountID);
                                writer.WriteField(line.MainAccountDescription);
                                writer.WriteField(line.SubAccountID);
                                writer.WriteField(line.SubAccountDescription);
                                writer.WriteField(line.Amount);
                                writer.WriteField(line.DebitCreditCode);
                                writer.WriteField(line.DocumentType);
                                writer.WriteField(line.DocumentTypeDescription);
                                writer.WriteField(line.DocumentNumber);
                                // Both 1900-01-01 and serial 0 (1899-12-30) mean no document date
                                // and are written as empty fields.
                                if(line.DocumentDate == new DateTime(1900, 1, 1))
                                {
                                    writer.WriteField("");
                                } else if(line.DocumentDate == new DateTime(1899, 12, 30))
                                {
                                    writer.WriteField("");
                                } else
                                {
                                    writer.WriteField(line.DocumentDate);
                                }
                                writer.WriteField(line.PaymentMethod);
                                writer.WriteField(line.DetailComment);
                                writer.WriteField(line.PostingDate);
                                writer.WriteField(line.DocumentReferance);
                                // The requested tax number goes on every record, and BranchNumber
                                // is always left empty.
                                writer.WriteField(request.TaxNumber);
                                writer.WriteField("");
                                writer.NextRecord();
                            }
                            // Pushes the StreamWriter's buffered text into stream before its bytes
                            // are copied out.
                            streamWriter.Flush();
                            var csvBytes = stream.ToArray();
                            string base64Zip = string.Empty;
                            // Sıkıştırma işlemi için MemoryStream oluşturuluyor
                            using (var zipStream = new MemoryStream())
                            {
                                // ZipArchive oluşturuluyor
                                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                                {
                                    // ZIP arşivine bir dosya ekliyoruz
                                    var entry = archive.CreateEntry("dosya.csv");
                                    // The archive must be disposed before zipStream.ToArray,
                                    // because the zip's central directory is only written on
                                    // disposal; reading earlier would give an incomplete archive.
                                    using (var entryStream = entry.Open())
                                    {
                                        entryStream.Write(csvBytes, 0, csvBytes.Length);
                                    }
                                }

                                // ZIP verisini al
                                var zipBytes = zipStream.ToArray();

                                // Base64 formatına dönüştürme
                                base64Zip = Convert.ToBase64String(zipBytes);
                            }

                            // Returns from inside the using blocks, so the writers and the stream
                            // are disposed after the Base64 string is built.
                            return base64Zip;
                        }
                    }
                }
            }
        }
    }
}
