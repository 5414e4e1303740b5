/*
 * Declares how certificates are obtained: the local one with its private key, and counterparty
 * public ones by name or all together.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZalsaTro.AS2.OnPremise.Services;

public interface ICertificateService
{
    X509Certificate2 GetPrivateLocalCert();
    X509Certificate2 GetPublicCounterpartyCert(string certName);
    X509Certificate2Collection GetPublicCounterpartyCerts();
}
