/*
 * Holds one PEM-encoded RSA public key as a compile-time string constant and has no behaviour of
 * its own. A public key only checks signatures and cannot produce them.
 */
namespace QUARITRO;
/// <summary>Lisans belgesini doğrulayan RSA ortak anahtarı.</summary>
internal static class LisansAnahtari
{
    /// <summary>
    /// The raw literal's indentation is removed up to the closing quotes, so the lines appear
    /// unindented in the value.
    /// </summary>
    internal const string PublicPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxPDN9t/Ib2zEvVQfd7bW
        qlCyc1izc4G/aawSWuRmOZlaRq1B01wKg+zWP2BSEB8QJEUSRi5O7JFzavbOQBfN
        +dcf7tVmCWH99vAgxbD9jBSl5HnvZs2ndhIeqcAoQJF4WZZIZkDw+7J5klNkf+I4
        8DkUvHCUcH9rGxZwA3lOFmmp8Qt8FHcb1Ky6zgw0ndtBm7KGMsmHC0kxzoZcUKM6
        jR1cxeazZcmOb9M2blI0AfEysv8cbbag4Fds2BuHkQlGXGHk5azG4GpWm4i2du+e
        NAoEV85mApeXKZddKwcUY80crpiTzoBd13s6+y1sJ28+AUG+5ALQ2DOE1bogGXs6
        HzBNycVLENQOxE8DOLNWQz5BCtx2+NWT6gU0BWMFkahH/n7wyCcRf24p8w+pt1a9
        nHNskwxMBnIjkr7xKpj9X1dUMh3GQAb9h6KuKzf0TGaYKhI7CTicrdLwmRPvCL1L
        A966x1JW6HPoUgau4TRiczgGTJ6VbjbfMjgAurAWoLypAgMBAAE=
        -----END PUBLIC KEY-----
        """;
}
