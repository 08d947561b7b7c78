/*
 * Plain data holders for the signature marks of up to three parties (employee, patient,
 * representative), each mark carrying the signer's name, position, certificate serial and validity
 * window, signing time and key info, all optional.
 */
using System;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Services;

/// <summary>
/// A null party property means no mark is held for that party.
/// </summary>
public class DocxSignatureContext
{
    public DocxSignatureMark? Employee { get; set; }
    public DocxSignatureMark? Patient { get; set; }
    public DocxSignatureMark? Representative { get; set; }
}

public class DocxSignatureMark
{
    public string? OwnerName { get; set; }
    public string? Position { get; set; }

    /// <summary>
    /// Certificate details are separate nullable values, so a mark can exist without any
    /// certificate data.
    /// </summary>
    public string? CertSerialNumber { get; set; }
    public DateTime? CertValidFrom { get; set; }
    public DateTime? CertValidTo { get; set; }

    public DateTime? SignedAt { get; set; }

    public string? KeyInfo { get; set; }
}
