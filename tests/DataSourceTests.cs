/*
 * Loading merge data: a CSV with quoting, a two-sheet .xlsx written here as a zip of XML, and a web
 * address served on 127.0.0.1 that falls back to its cached copy once the server is gone.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Bratedex.LabelStudio.Services;
using Xunit;

namespace Bratedex.LabelStudio.Tests;

public class DataSourceTests
{
    private static string TempFile(string ext, string? text = null)
    {
        // A GUID in each name keeps the runs apart. With no text the file is not created, because
        // ZipFile.Open in Create mode needs a file that does not exist yet.
        var path = Path.Combine(Path.GetTempPath(), $"quateto-{Guid.NewGuid():N}{ext}");
        if (text is not null) File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Load_Csv_ReadsQuotedFieldsAndDropsBlankRows()
    {
        // One row holds a comma and a newline inside quotes, and one has a doubled quote that
        // reads as a single quote. Line ends are a mix of CRLF and LF. An empty line and a line
        // holding only spaces and commas are dropped, which leaves two rows.
        var path = TempFile(".csv", "Name,Note,Qty\r\n\"Smith, J\",\"line one\nline two\",3\r\n\r\n , ,\n\"Say \"\"hi\"\"\",plain,4");
        try
        {
            var data = DataSource.Load(path);

            Assert.Equal(["Name", "Note", "Qty"], data.Columns);
            Assert.Equal(2, data.Rows.Count);
            Assert.Equal(["Smith, J", "line one\nline two", "3"], data.Rows[0]);
            Assert.Equal(["Say \"hi\"", "plain", "4"], data.Rows[1]);
            // A file source is named by its file name alone, with no folder.
            Assert.Equal(Path.GetFileName(path), data.DisplayName);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Load_Csv_HeaderOnlyPassesWithNoRows_EmptyFileIsRefused()
    {
        // The extension is .txt, yet the file is still read as CSV. A header with no data gives
        // columns and zero rows, while a file with no header at all is refused.
        var header = TempFile(".txt", "Sku,Qty\n");
        var empty = TempFile(".csv", "");
        try
        {
            var data = DataSource.Load(header);
            Assert.Equal(["Sku", "Qty"], data.Columns);
            Assert.Empty(data.Rows);
            Assert.Throws<InvalidDataException>(() => DataSource.Load(empty));
        }
        finally { File.Delete(header); File.Delete(empty); }
    }

    /// <summary>Writes a minimal .xlsx: one worksheet per entry, in tab order, string and number cells.</summary>
    private static void WriteWorkbook(string path, params (string Name, object[][] Rows)[] sheets)
    {
        // These are the SpreadsheetML main, document relationship and package relationship
        // namespaces that the parts below refer to.
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string Pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each part is written and its stream closed before the next entry is created, because a
        // zip in Create mode allows only one open entry at a time.
        void Part(string name, string xml)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
        // The numbers 1 to n serve as sheet number, sheetId and rId together, so workbook.xml and
        // its relationships pair up entry by entry.
        var range = Enumerable.Range(1, sheets.Length).ToList();
        Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            string.Concat(range.Select(i => $"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) +
            "</Types>");
        Part("_rels/.rels", $"<Relationships xmlns=\"{Pkg}\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // The sheets are listed in the order given, and that order is the tab order GetSheetNames
        // reports.
        Part("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>" +
            string.Concat(range.Select(i => $"<sheet name=\"{sheets[i - 1].Name}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>")) + "</sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{Pkg}\">" +
            string.Concat(range.Select(i => $"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>")) + "</Relationships>");
        foreach (var i in range)
        {
            // Column letters are 'A' plus the cell index and rows count from 1. Strings go inline
            // (t="inlineStr"), so no shared-strings part is needed. Numbers are formatted with the
            // invariant culture, so 3.5 never becomes "3,5".
            var rows = sheets[i - 1].Rows.Select((cells, r) => $"<row r=\"{r + 1}\">" + string.Concat(cells.Select((v, c) =>
                v is string s ? $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
                              : FormattableString.Invariant($"<c r=\"{(char)('A' + c)}{r + 1}\"><v>{v}</v></c>"))) + "</row>");
            Part($"xl/worksheets/sheet{i}.xml", $"<worksheet xmlns=\"{Main}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
        }
    }

    [Fact]
    public void Load_Xlsx_ReadsTheSheetChosenByName()
    {
        // No text is given, so WriteWorkbook can create the file.
        var path = TempFile(".xlsx");
        WriteWorkbook(path,
            ("Stock", [["Sku", "Qty"], ["A1", 42.0]]),
            // A formula's result is stored to the last bit: 12.5 × 1.15 is 14.374999999999998.
            ("Prices", [["Sku", "Price"], ["A1", 3.5], ["", ""], ["B2", 10.0], ["C3", 12.5 * 1.15]]));
        try
        {
            Assert.Equal(["Stock", "Prices"], DataSource.GetSheetNames(path));

            // With no sheet named, Load reads the first tab, and the number 42.0 comes back as
            // "42".
            var first = DataSource.Load(path);
            Assert.Equal("Stock", first.SheetName);
            Assert.Equal(["A1", "42"], first.Rows.Single());

            // The sheet name is matched without regard to case. The row of empty strings is
            // dropped, 10.0 reads "10", and 14.374999999999998 reads "14.375".
            var prices = DataSource.Load(path, "prices");
            Assert.Equal("Prices", prices.SheetName);
            Assert.Equal(["Sku", "Price"], prices.Columns);
            Assert.Equal([["A1", "3.5"], ["B2", "10"], ["C3", "14.375"]], prices.Rows);

            // The error quotes the missing name.
            var ex = Assert.Throws<InvalidDataException>(() => DataSource.Load(path, "Missing"));
            Assert.Contains("'Missing'", ex.Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Load_WebAddress_FallsBackToTheCachedCopyWhenTheServerIsGone()
    {
        // Port 0 lets the OS pick a free port, which is read back on the next lines.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The server accepts a single connection, reads the request until the blank line that ends
        // the headers, and sends the CSV with Connection: close. Content-Length can be body.Length
        // because every character is ASCII, one byte each.
        var server = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            using var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            while (!request.ToString().Contains("\r\n\r\n"))
                request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)));
            var body = "Sku,Qty\nA1,5\n";
            stream.Write(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/csv\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        });
        var url = $"http://127.0.0.1:{port}/stock.csv";
        // DataSource keeps one copy per address under LocalApplicationData/QuateTo/UrlCache.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateTo", "UrlCache",
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 20) + ".dat");
        try
        {
            var live = DataSource.Load(url);
            // Waiting for the server makes sure the reply has been sent before the listener stops.
            await server;
            // With the listener stopped, the next request to this address cannot connect, so Load
            // has to use the copy saved from the live download.
            listener.Stop();
            Assert.False(live.LoadedFromCache);
            Assert.Equal("127.0.0.1 (web)", live.DisplayName);
            Assert.Equal(["A1", "5"], live.Rows.Single());

            var cached = DataSource.Load(url);
            Assert.True(cached.LoadedFromCache);
            Assert.Equal("127.0.0.1 (web, cached copy)", cached.DisplayName);
            Assert.Equal(["Sku", "Qty"], cached.Columns);
            Assert.Equal(["A1", "5"], cached.Rows.Single());

            // An address never downloaded has no copy to fall back on.
            var ex = Assert.Throws<InvalidDataException>(() => DataSource.Load($"http://127.0.0.1:{port}/other.csv"));
            // The second address shares the dead host but was never fetched, so the error names
            // the missing copy.
            Assert.Contains("no cached copy", ex.Message);
        }
        finally
        {
            // Stop runs again in case an assertion failed before the first Stop. The cache file
            // lives in the user's real local app data folder, so it is deleted here.
            listener.Stop();
            File.Delete(cache);
        }
    }
}
