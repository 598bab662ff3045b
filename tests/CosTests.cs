/*
 * Builds a small PDF by hand and checks that PdfDocument loads it, extracts its text, saves it and
 * reads it back. In that PDF the catalog, page tree and page sit compressed inside an object
 * stream, and the cross-reference is a compressed stream with PNG row filtering. The document is
 * saved under a comma-decimal culture, reloaded and checked again for page count, content, media
 * box and document info. It is then saved once with Brotli as a 2.0 file and once back with Flate.
 * Further tests pass known inputs through PdfStream.GetDecoded for single filters, a chain and
 * TIFF and PNG predictors, and check that an unknown filter throws.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;
using Xunit;

namespace Evriza.Tests;

public class CosTests
{
    private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);
    private static string Tekst(byte[] b) => Encoding.Latin1.GetString(b);

    private static byte[] Zlib(byte[] data)
    {
        using var uit = new MemoryStream();
        // The compressor is disposed within this statement so its last block and checksum reach
        // uit before ToArray reads it; leaveOpen true keeps uit open for that read.
        using (var z = new ZLibStream(uit, CompressionLevel.Optimal, true)) z.Write(data);
        return uit.ToArray();
    }

    /// <summary>Eén pagina; catalogus, paginaboom en pagina in een Flate-/ObjStm, kruisverwijzing als
    /// /XRef-stream met PNG-Up-predictor.</summary>
    private static byte[] PdfMetObjectStream()
    {
        var pdf = new MemoryStream();
        void Schrijf(string s) => pdf.Write(Latin1(s));
        Schrijf("%PDF-1.5\n%\xE2\xE3\xCF\xD3\n");

        string[] objecten =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0.00001 0 595.28 841.89] /Contents 4 0 R /Resources << >> >>",
        };
        var kop = new StringBuilder();
        var lijf = new StringBuilder();
        for (int i = 0; i < objecten.Length; i++)
        {
            // The header holds pairs of object number and offset, counted from the start of the
            // body, which /First below points at. The catalog text is 33 characters plus a
            // newline, so object 1 gets offset 0 and object 2 gets offset 34.
            kop.Append(i + 1).Append(' ').Append(lijf.Length).Append(' ');
            lijf.Append(objecten[i]).Append('\n');
        }
        byte[] objStm = Zlib(Latin1(kop.ToString() + lijf));

        // Indexed by object number. Only 4, 5 and 6 are filled, because objects 1 to 3 live inside
        // object stream 5 and need no file offset.
        var offsets = new long[7];
        string inhoud = "BT /F1 12 Tf 72 700 Td (Hallo) Tj ( wereld) Tj ET";
        offsets[4] = pdf.Position;
        Schrijf("4 0 obj\n<< /Length " + inhoud.Length + " >>\nstream\n" + inhoud + "\nendstream\nendobj\n");
        offsets[5] = pdf.Position;
        Schrijf("5 0 obj\n<< /Type /ObjStm /N 3 /First " + kop.Length + " /Filter /FlateDecode /Length " + objStm.Length + " >>\nstream\n");
        pdf.Write(objStm);
        Schrijf("\nendstream\nendobj\n");
        // This position is both the xref stream's own row and the number written after startxref.
        offsets[6] = pdf.Position;

        // rijen [type, offset/objectstream (2 bytes), generatie/index], elk met PNG-filter 2 (Up)
        int[][] rijen =
        {
            new[] { 0, 0, 255 }, new[] { 2, 5, 0 }, new[] { 2, 5, 1 }, new[] { 2, 5, 2 },
            new[] { 1, (int)offsets[4], 0 }, new[] { 1, (int)offsets[5], 0 }, new[] { 1, (int)offsets[6], 0 },
        };
        var xref = new List<byte>();
        var vorige = new byte[4];
        foreach (int[] r in rijen)
        {
            // The middle field is split big-endian over two bytes to match /W [1 2 1], so an
            // offset must stay below 65536.
            var rij = new[] { (byte)r[0], (byte)(r[1] >> 8), (byte)r[1], (byte)r[2] };
            xref.Add(2);
            // Each row is stored as its byte-wise difference from the previous row, wrapping
            // modulo 256, and vorige starts at zero. Row [2,0,5,0] after [0,0,0,255] becomes
            // [2,0,5,1], because 0 minus 255 wraps to 1.
            for (int i = 0; i < 4; i++) xref.Add((byte)(rij[i] - vorige[i]));
            vorige = rij;
        }
        byte[] xrefData = Zlib(xref.ToArray());
        // Columns 4 tells the reader that each row holds four data bytes after its filter byte,
        // and Size 7 covers objects 0 to 6.
        Schrijf("6 0 obj\n<< /Type /XRef /Size 7 /W [1 2 1] /Root 1 0 R /Filter /FlateDecode /DecodeParms << /Predictor 12 /Columns 4 >> /Length "
            + xrefData.Length + " >>\nstream\n");
        pdf.Write(xrefData);
        Schrijf("\nendstream\nendobj\nstartxref\n" + offsets[6] + "\n%%EOF\n");
        return pdf.ToArray();
    }

    private static void ControleerPagina(PdfDocument doc)
    {
        Assert.Empty(doc.Warnings);
        Assert.Equal(1, doc.PageCount);
        Assert.Contains("(Hallo) Tj", Tekst(doc.PageContentBytes(doc.Pages[0].Dict)));
        Assert.Equal(595.28, doc.Pages[0].MediaBox.NumAt(2), 6);
        // The tiny first MediaBox number is checked to nine decimals, so it must survive saving
        // with its value intact.
        Assert.Equal(0.00001, doc.Pages[0].MediaBox.NumAt(0), 9);
    }

    [Fact]
    public void ObjectStreamEnXrefStreamLezenBewarenEnTerugLezen()
    {
        PdfDocument doc = PdfDocument.Load(PdfMetObjectStream(), "");
        ControleerPagina(doc);
        // Twee Tj zonder verplaatsing ertussen: de tweede tekst begint waar de eerste ophoudt.
        var runs = TalbeNia.TextExtract.TextExtractor.Extract(doc, doc.Pages[0]);
        // The second run starts where the first one ends, to three decimals.
        Assert.Equal(runs[0].XEnd, runs[1].XStart, 3);
        PdfDict info = doc.EnsureInfo();
        info.Set("Title", new PdfString("Offerte € – 日本"));
        info.Set("Subject", new PdfString("Zoë € –"));

        CultureInfo eerder = CultureInfo.CurrentCulture;
        byte[] opgeslagen;
        try
        {
            // nl-NL formats decimals with a comma, so the later check of 595.28 would fail if Save
            // wrote numbers in the current culture. The finally block restores the culture for
            // other tests.
            CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
            opgeslagen = doc.Save(false);
        }
        finally { CultureInfo.CurrentCulture = eerder; }

        PdfDocument terug = PdfDocument.Load(opgeslagen, "");
        ControleerPagina(terug);
        Assert.True(terug.Objects.Count >= 4);
        PdfDict info2 = terug.ResolveDict(terug.Trailer.Get("Info"));
        // The title holds characters outside any single-byte set, yet its Text must come back
        // unchanged.
        Assert.Equal("Offerte € – 日本", ((PdfString)info2.Get("Title")).Text);
        var onderwerp = (PdfString)info2.Get("Subject");
        Assert.Equal("Zoë € –", onderwerp.Text);
        // "Zoë € –" is seven characters, so seven bytes means one byte per character.
        Assert.Equal(7, onderwerp.Bytes.Length);   // PDFDocEncoding, niet UTF-16

        // PDF 2.0 met Brotli, en bij 1.7 weer terug naar Flate
        byte[] brotli = terug.Save(true);
        Assert.StartsWith("%PDF-2.0", Tekst(brotli));
        Assert.Contains("/BrotliDecode", Tekst(brotli));
        PdfDocument b = PdfDocument.Load(brotli, "");
        ControleerPagina(b);
        // Saving with false after loading a Brotli file must encode the streams again rather than
        // keep the Brotli filter.
        byte[] weer = b.Save(false);
        Assert.DoesNotContain("BrotliDecode", Tekst(weer));
        ControleerPagina(PdfDocument.Load(weer, ""));
    }

    private static byte[] Decodeer(PdfObject filter, byte[] raw, PdfObject parms = null)
    {
        var d = new PdfDict();
        d.Set("Filter", filter);
        if (parms != null) d.Set("DecodeParms", parms);
        // The identity function given to GetDecoded returns each object unchanged.
        return new PdfStream(d, raw).GetDecoded(o => o);
    }

    private static PdfDict Parms(int predictor, int kleuren, int bpc, int kolommen)
    {
        var p = new PdfDict();
        p.Set("Predictor", new PdfNumber(predictor));
        p.Set("Colors", new PdfNumber(kleuren));
        p.Set("BitsPerComponent", new PdfNumber(bpc));
        p.Set("Columns", new PdfNumber(kolommen));
        return p;
    }

    [Fact]
    public void FiltersDecoderenBekendeGegevens()
    {
        // LZW: het voorbeeld uit ISO 32000-1 §7.4.4.2
        byte[] lzw = { 0x80, 0x0B, 0x60, 0x50, 0x22, 0x0C, 0x0C, 0x85, 0x01 };
        Assert.Equal("-----A---B", Tekst(Decodeer(new PdfName("LZWDecode"), lzw)));
        Assert.Equal("Evriza Drop!\0\0\0\0x", Tekst(Decodeer(new PdfName("ASCII85Decode"), Latin1("7<W]cH=7pa Ec5n?\nzGQ~>"))));
        // Spaces and newlines are skipped and both letter cases are read. The odd final digit 7
        // before > is padded with 0, giving 0x70.
        Assert.Equal("Hello\x70", Tekst(Decodeer(new PdfName("ASCIIHexDecode"), Latin1("48656C 6c6F\n7>"))));
        byte[] rl = { 2, (byte)'a', (byte)'b', (byte)'c', 254, (byte)'x', 128, (byte)'z' };
        // A length byte of 2 copies the next 3 bytes, 254 repeats the next byte 257 − 254 = 3
        // times, and 128 ends the data, so the trailing z is dropped.
        Assert.Equal("abcxxx", Tekst(Decodeer(new PdfName("RunLengthDecode"), rl)));

        // keten: eerst ASCIIHex, dan Flate
        byte[] flate = Zlib(Latin1("keten"));
        string hex = Convert.ToHexString(flate) + ">";
        // Filters in an array are applied in order: the hex text is decoded first, and the Flate
        // data that comes out is decoded after that.
        Assert.Equal("keten", Tekst(Decodeer(new PdfArray(new PdfName("ASCIIHexDecode"), new PdfName("FlateDecode")), Latin1(hex))));

        // TIFF-predictor 2 bij 8 en 4 bits per component
        byte[] tiff8 = Zlib(new byte[] { 10, 20, 30, 1, 2, 3 });
        // Three colours at 8 bits over 2 columns make 6-byte rows, and each component adds the
        // same component one pixel to the left: 1 + 10 = 11, 2 + 20 = 22, 3 + 30 = 33.
        Assert.Equal(new byte[] { 10, 20, 30, 11, 22, 33 }, Decodeer(new PdfName("FlateDecode"), tiff8, Parms(2, 3, 8, 2)));
        byte[] tiff4 = Zlib(new byte[] { 0x31, 0xF2 });
        // At 4 bits the nibbles 3,1,F,2 add up modulo 16 as 3, 4, 3, 5, which packs into 0x34,
        // 0x35.
        Assert.Equal(new byte[] { 0x34, 0x35 }, Decodeer(new PdfName("FlateDecode"), tiff4, Parms(2, 1, 4, 4)));

        // PNG Paeth (4) en Average (3) met 2 bytes per pixel
        byte[] png = Zlib(new byte[] { 0, 1, 2, 3, 4, 4, 1, 1, 1, 1, 3, 2, 2, 2, 2 });
        // Predictor 15 reads a filter byte at the start of each 4-byte row. In the Average row,
        // the first byte adds (0 + 2) / 2 = 1 to 2, giving 3, and the third byte adds (3 + 4) / 2
        // = 3 to 2, giving 5.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 2, 3, 4, 5, 3, 3, 5, 6 }, Decodeer(new PdfName("FlateDecode"), png, Parms(15, 2, 8, 2)));
    }

    [Fact]
    public void OnbekendFilterGooit()
    {
        // aanroepers (PdfDocument.PageContentBytes, PDFLibrary) vangen dit af en vallen terug op Raw
        Assert.Throws<PdfException>(() => Decodeer(new PdfName("JBIG2Decode"), new byte[] { 1, 2 }));
    }
}
