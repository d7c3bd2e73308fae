using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

    [Fact]
    public void GetCertBySernum_BiraSertifikat()
    {
        Potpis.cert = null;
        Assert.Equal("Uspešno", Potpis.GetCertBySernum(fixture.Sertifikat.SerialNumber));
        Assert.Equal(fixture.Sertifikat.Thumbprint, Potpis.cert.Thumbprint);
    }

    [Fact]
    public void GetCertBySernum_NepoznatSerijskiBroj()
    {
        Assert.Equal("Greška, sertifikat sa serijskim brojem 00 nije pronađen.", Potpis.GetCertBySernum("00"));
    }
}
