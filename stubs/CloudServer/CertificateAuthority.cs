// Stand-in cloud server: the CA that signs a TLS certificate for every host the app tunnels to.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CloudServer;

public sealed class CertificateAuthority
{
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> _hosts = new();

    /// <summary>The PEM file the app trusts through SSL_CERT_FILE.</summary>
    public string CaPemPath { get; }

    public CertificateAuthority(string dataDirectory)
    {
        var pfxPath = Path.Combine(dataDirectory, "ca.pfx");
        CaPemPath = Path.Combine(dataDirectory, "ca.pem");
        if (File.Exists(pfxPath))
        {
            _ca = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null, X509KeyStorageFlags.Exportable);
        }
        else
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Talrovik stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(pfxPath, _ca.Export(X509ContentType.Pfx));
        }
        File.WriteAllText(CaPemPath, _ca.ExportCertificatePem() + "\n");
    }

    public X509Certificate2 ForHost(string host) => _hosts.GetOrAdd(host, CreateHostCertificate);

    private X509Certificate2 CreateHostCertificate(string host)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var signed = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        // Exporting and loading again gives a certificate whose private key SslStream can use.
        return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }
}
