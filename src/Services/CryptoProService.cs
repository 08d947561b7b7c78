/*
 * Server-side qualified signing and verification with detached CMS signatures. SignHashAsync reads
 * certificates with private keys from the CurrentUser and LocalMachine "My" stores and picks one
 * by thumbprint or validity. If no thumbprint is given and no valid certificate exists, it signs
 * with a throwaway self-signed RSA certificate. The signed content is the bytes of the hex hash,
 * so VerifySignature accepts such a signature only when given those same hash bytes as data.
 * GetAvailableCertificates and ExtractSignerCertificate both project certificates through ToInfo.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Ixdezo.Api.Services;

/// <summary>
/// КЭП на сервере (вместо КриптоПро CSP): откреплённая подпись CAdES-BES (CMS) средствами .NET
/// с сертификатами хранилища «Личные» (X509 My) текущего пользователя и компьютера.
/// Подпись по ГОСТ, которую .NET проверить не может, считается непроверенной (false).
/// </summary>
public class CryptoProService
{
    /// <summary>
    /// Object identifier of the SHA-256 digest algorithm, passed to CmsSigner.
    /// </summary>
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    /// <summary>
    /// Object identifier of the ESS signing-certificate-v2 signed attribute built by
    /// SigningCertificateV2.
    /// </summary>
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";

    /// <summary>Проверяет откреплённую CMS-подпись над данными документа и цепочку сертификата подписанта до доверенного корня.</summary>
    public bool VerifySignature(byte[] data, byte[] signature)
    {
        try
        {
            // Detached mode means the content comes from data and the signature holds none.
            // CheckSignature with verifySignatureOnly false also builds the signer's certificate
            // chain. Any exception, including bad encoding, mismatched data, an untrusted chain or
            // an unsupported algorithm, ends as false.
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            cms.Decode(signature);
            cms.CheckSignature(verifySignatureOnly: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Подписывает хэш документа (hex) КЭП из хранилища: по отпечатку или первым действующим сертификатом с закрытым ключом.
    /// Без сертификата — тестовая подпись на одноразовом самоподписанном ключе (IsTestSignature).
    /// </summary>
    public Task<SignResult> SignHashAsync(string hashHex, string? certificateThumbprint = null)
    {
        // One timestamp is shared by the validity filter, the test certificate dates, the
        // signing-time attribute and SignedAt, so they all agree.
        var now = DateTime.UtcNow;
        var certificates = StoreCertificates();
        // Without a thumbprint, the first certificate valid at this moment is taken, in
        // CurrentUser-then-LocalMachine order. With a thumbprint, spaces are removed and the
        // comparison ignores case, so "ab 12 cd" matches "AB12CD"; in that case the validity dates
        // are not checked.
        var cert = string.IsNullOrWhiteSpace(certificateThumbprint)
            ? certificates.FirstOrDefault(c => c.NotBefore.ToUniversalTime() <= now && c.NotAfter.ToUniversalTime() >= now)
            : certificates.FirstOrDefault(c => string.Equals(c.Thumbprint, certificateThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        // A requested but unknown thumbprint returns an error and never falls back to the test
        // certificate. The test path is reached only when no thumbprint was given and no valid
        // certificate was found.
        if (cert == null && !string.IsNullOrWhiteSpace(certificateThumbprint))
            return Task.FromResult(new SignResult { ErrorMessage = $"Сертификат КЭП с отпечатком {certificateThumbprint} не найден" });

        var isTest = cert == null;
        if (isTest)
        {
            // The throwaway 2048-bit RSA certificate is valid from five minutes before now to one
            // day after, so the signing time falls inside its validity. It is created only for
            // this call and not added to any store.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Тестовая подпись (сертификат КЭП не установлен)", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            cert = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(1));
        }

        try
        {
            // The content is the raw bytes of the hex string, for example "0a1b" gives 0x0A 0x1B.
            // Odd-length or non-hex input throws FormatException, which the catch turns into an
            // error result.
            var cms = new SignedCms(new ContentInfo(Convert.FromHexString(hashHex)), detached: true);
            // Digest is SHA-256, and only the end-entity certificate is embedded, which lets
            // ExtractSignerCertificate read it back later.
            var signer = new CmsSigner(cert!) { DigestAlgorithm = new Oid(Sha256Oid), IncludeOption = X509IncludeOption.EndCertOnly };
            // Signing time and signing-certificate-v2 are added as signed attributes, so both are
            // covered by the signature.
            signer.SignedAttributes.Add(new Pkcs9SigningTime(now));
            signer.SignedAttributes.Add(SigningCertificateV2(cert!));
            // Uses the certificate's private key. A missing or unusable key throws here and
            // becomes an error result.
            cms.ComputeSignature(signer);

            // Algorithm names the public key algorithm, so the test path yields "CAdES-BES
            // (SHA-256, RSA)".
            return Task.FromResult(new SignResult
            {
                Success = true,
                IsTestSignature = isTest,
                SignatureBase64 = Convert.ToBase64String(cms.Encode()),
                CertificateSubject = cert!.Subject,
                CertificateThumbprint = cert.Thumbprint,
                CertificateIssuer = cert.Issuer,
                Algorithm = $"CAdES-BES (SHA-256, {cert.PublicKey.Oid.FriendlyName})",
                SignedAt = now
            });
        }
        catch (Exception ex)
        {
            // Success stays false and only ErrorMessage is set; the other fields keep their
            // defaults.
            return Task.FromResult(new SignResult { ErrorMessage = "Ошибка подписания КЭП: " + ex.Message });
        }
    }

    /// <summary>Сертификат подписанта из CMS-подписи (Base64); null, если подпись не разбирается.</summary>
    public CertificateInfo? ExtractSignerCertificate(string? signatureBase64)
    {
        // Blank input returns null without attempting to decode.
        if (string.IsNullOrWhiteSpace(signatureBase64)) return null;
        try
        {
            var cms = new SignedCms();
            // Invalid Base64 or ASN.1 throws and is turned into null by the catch.
            cms.Decode(Convert.FromBase64String(signatureBase64));
            // Prefers the first signer's certificate. If there are no signers or that certificate
            // is not embedded, it falls back to the first certificate in the CMS bag.
            var cert = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
            cert ??= cms.Certificates.Count > 0 ? cms.Certificates[0] : null;
            return cert == null ? null : ToInfo(cert);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Сертификаты с закрытым ключом из хранилищ «Личные».</summary>
    public IEnumerable<CertificateInfo> GetAvailableCertificates() => StoreCertificates().Select(ToInfo).ToList();

    /// <summary>
    /// Collects certificates with private keys from CurrentUser then LocalMachine. A certificate
    /// present in both stores appears twice, and the order decides which one SignHashAsync picks
    /// first.
    /// </summary>
    private static List<X509Certificate2> StoreCertificates()
    {
        var result = new List<X509Certificate2>();
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                // OpenExistingOnly prevents creating a missing store; opening one throws
                // CryptographicException instead, which the catch skips.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                result.AddRange(store.Certificates.Where(c => c.HasPrivateKey));
            }
            catch (CryptographicException)
            {
                // хранилища нет (в Linux LocalMachine\My недоступно)
            }
        }
        return result;
    }

    /// <summary>
    /// Validity dates are converted to UTC. CommonName is the subject's simple name, because false
    /// selects the subject rather than the issuer.
    /// </summary>
    private static CertificateInfo ToInfo(X509Certificate2 cert) => new()
    {
        Subject = cert.Subject,
        CommonName = cert.GetNameInfo(X509NameType.SimpleName, false),
        Issuer = cert.Issuer,
        SerialNumber = cert.SerialNumber,
        Thumbprint = cert.Thumbprint,
        NotBefore = cert.NotBefore.ToUniversalTime(),
        NotAfter = cert.NotAfter.ToUniversalTime()
    };

    // Атрибут ESS signing-certificate-v2 (RFC 5035), обязательный для CAdES-BES: SHA-256 сертификата подписанта
    private static AsnEncodedData SigningCertificateV2(X509Certificate2 cert)
    {
        // Three nested sequences in DER: SigningCertificateV2, its list of certificate ids, and
        // one ESSCertIDv2 holding only the certificate hash. The hash algorithm is omitted because
        // SHA-256 is that field's default.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(cert.RawData));
        // Wrapped with the attribute identifier so CmsSigner can add it to the signed attributes.
        return new AsnEncodedData(SigningCertificateV2Oid, writer.Encode());
    }
}

/// <summary>Сведения о сертификате КЭП.</summary>
public class CertificateInfo
{
    public string Subject { get; set; } = "";
    public string? CommonName { get; set; }
    public string Issuer { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    /// <summary>
    /// ToInfo fills NotBefore and NotAfter in UTC.
    /// </summary>
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
}

/// <summary>Результат подписания на сервере.</summary>
public class SignResult
{
    /// <summary>
    /// Defaults to false and is set true only on the successful signing path.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// A test signature's self-signed certificate does not chain to a trusted root, so
    /// VerifySignature returns false for it.
    /// </summary>
    public bool IsTestSignature { get; set; }
    public string SignatureBase64 { get; set; } = "";
    public string CertificateSubject { get; set; } = "";
    public string CertificateThumbprint { get; set; } = "";
    public string CertificateIssuer { get; set; } = "";
    public string Algorithm { get; set; } = "";
    public DateTime SignedAt { get; set; }
}
