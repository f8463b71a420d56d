/*
 * Holds the product id, the Base64 signing public key and the byte length that machine
 * fingerprints are truncated to.
 */
namespace CallaVia.Studio.Licensing;

public static class StudioLicenseProduct
{
    public const string ProductId = "callavia-studio";

    public const string PublicKeyBase64 = "z1noV08CDWZ6SeXRhoGhzqXzvsuwfq61+kpmKApcfxk=";

    public const int FingerprintLength = 16;
    public static byte[] GetPublicKey() => Convert.FromBase64String(PublicKeyBase64);
}
