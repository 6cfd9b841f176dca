/*
 * Holds one PEM-encoded RSA public key as a compile-time string constant and has no logic of its
 * own. A public key can check signatures but cannot create them.
 */
namespace QUARITRO;
/// <summary>Kurtarma belgelerini doğrulayan RSA ortak anahtarı.</summary>
internal static class KurtarmaAnahtari
{
    /// <summary>
    /// The closing quotes of the raw string set its indentation, so the constant holds the bare
    /// header, body and footer lines.
    /// </summary>
    internal const string PublicPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA7mEB2pP+DoQ7f3chCk91
        Vn9zcdO5PgA2pvNnkpZzYSu2itH+sCbFoeN+zqouJs4rGLBJXPkklX3mhR57xQIY
        LcWDMvKyaKJwlrha/rTeUpr5dLcdDbzyJf5SKPlj0Cim9FeT9zoJdbTLskpKH8EH
        nISVpJwlBiOBYHpQTselXVAwCTNncpspKd/o+lSFkWtCx/tCbDZm8LcflLolzIAf
        4udFdmbbeKJSQpEPXpCwgfS95vPpb3hhUbZMrUl03R9JUuHFk0AVx/+tzxCOKtV2
        76EP2bxRNEVHcz4pQDBkEIEUxWZY0BrStMq+cazdQ4DBoYRLdZxEi/HA9WZtt6Nu
        LucNlEfs6urYD/9edVIGY14/+GVawh8XdffLKEy5ldq3fazu1LhEMHdXa64vwi6O
        XKCcHWhJL4q88FfwfZrMcSwqpJXJZjJ9OE06g5E/ZM2v5S8Dno8+Qktt+PTk1oBR
        z7jdSLUUK4MJs0ZZd10Ydgvc2JDk0lPZjqCKo++i9Ef1AgMBAAE=
        -----END PUBLIC KEY-----
        """;
}
