/*
 * Fixed string names for three encryption algorithms, shared as constants.
 */
namespace ZalsaTro.AS2.OnPremise.Crypto
{
    public static class EncryptionAlgo
    {
        public const string _3DES = "3DES";
        public const string RC2 = "RC2";
        public const string AES256 = "AES256";
    }
}
