/*
 * Tests drive the static signer only through its shared static fields, so each test sets `cert`,
 * `strana`, the positions, `razlog` and `lokacija` before calling. `GetCertBySernum` must run
 * before `SignPdf`, because it fills `cert`, which `SignPdf` reads. The fixture puts a self-signed
 * certificate in the CurrentUser My store for the lifetime of the test class and removes it on
 * dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using Potpis = ClassCyroRixPdfSign.ClassCyroRixPdfSign;

// Samopotpisani sertifikat u CurrentUser\My dok traju testovi.
public class SertifikatFixture : IDisposable
{
    public X509Certificate2 Sertifikat;

    public SertifikatFixture()
    {
        using var rsa = RSA.Create(2048);
        var zahtev = new CertificateRequest("CN=ClassCyroRixPdfSign test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day before to a day after now, so it is valid for the
        // whole run.
        Sertifikat = zahtev.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(Sertifikat);
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(Sertifikat);
    }
}

public class PotpisTests : IClassFixture<SertifikatFixture>
{
    private readonly SertifikatFixture fixture;

    public PotpisTests(SertifikatFixture fixture)
    {
        this.fixture = fixture;
    }

    private static string DveStranePdf()
    {
        // GetTempFileName already creates an empty file; File.Create overwrites it with the
        // two-page PDF.
        var fajl = Path.GetTempFileName();
        using (var fs = File.Create(fajl))
        {
            var doc = new Document();
            PdfWriter.GetInstance(doc, fs);
            doc.Open();
            doc.Add(new Paragraph("Strana 1"));
            doc.NewPage();
            doc.Add(new Paragraph("Strana 2"));
            doc.Close();
        }
        return fajl;
    }

    [Fact]
    public void GetCertBySernum_BiraSertifikat()
    {
        // `cert` is cleared first, so the thumbprint check proves this call set it.
        Potpis.cert = null;
        Assert.Equal("Uspešno", Potpis.GetCertBySernum(fixture.Sertifikat.SerialNumber));
        Assert.Equal(fixture.Sertifikat.Thumbprint, Potpis.cert.Thumbprint);
    }

    [Fact]
    public void GetCertBySernum_NepoznatSerijskiBroj()
    {
        Assert.Equal("Greška, sertifikat sa serijskim brojem 00 nije pronađen.", Potpis.GetCertBySernum("00"));
    }

    [Fact]
    public void SignPdf_PotpisujeFajl()
    {
        var fajl = DveStranePdf();
        Assert.Equal("Uspešno", Potpis.GetCertBySernum(fixture.Sertifikat.SerialNumber));
        // Asks for the signature on page 2, with its lower-left corner at 300, 100.
        Potpis.strana = 2;
        Potpis.hPozicija = 300;
        Potpis.vPozicija = 100;
        Potpis.razlog = "Odobreno";
        Potpis.lokacija = "Beograd";

        Assert.Equal("Uspešno", Potpis.SignPdf(fajl));

        var rdr = new PdfReader(fajl);
        var af = rdr.AcroFields;
        var ime = Assert.Single(af.GetSignatureNames());
        var pk = af.VerifySignature(ime);
        Assert.True(pk.Verify());
        // The signature must cover every byte of the file as written.
        Assert.True(af.SignatureCoversWholeDocument(ime));
        Assert.Equal("Odobreno", pk.Reason);
        Assert.Equal("Beograd", pk.Location);
        // The array holds the page, then the lower-left and upper-right corners: 300,100 to
        // 400,150, so the field is expected to be 100 wide and 50 high.
        Assert.Equal(new float[] { 2, 300, 100, 400, 150 }, af.GetFieldPositions(ime));
        rdr.Close();

        // Drugi potpis ne sme da pokvari prvi.
        Assert.Equal("Uspešno", Potpis.SignPdf(fajl));
        rdr = new PdfReader(fajl);
        Assert.True(rdr.AcroFields.VerifySignature(ime).Verify());
        rdr.Close();
        File.Delete(fajl);
    }

    [Fact]
    public void SignPdf_BezSertifikata()
    {
        var fajl = DveStranePdf();
        var pre = File.ReadAllBytes(fajl);
        // With no certificate, `SignPdf` must return the error text and leave the file
        // byte-for-byte unchanged, as checked below.
        Potpis.cert = null;
        Assert.Equal("Greska, nije zadat sertifikat", Potpis.SignPdf(fajl));
        Assert.Equal(pre, File.ReadAllBytes(fajl));
        File.Delete(fajl);
    }
}
