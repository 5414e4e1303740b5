/*
 * Names the signature hash choices; NONE, value zero, is the default.
 */
namespace ZalsaTro.AS2.OnPremise.Crypto;

public enum SupportedSignatureAlgo
{
    NONE,
    SHA1,
    SHA2_256,
    SHA2_384,
    SHA2_512,
    MD5
}
