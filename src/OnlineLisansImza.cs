/*
 * Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the decoded bytes of a base64 payload, using
 * a public key embedded as PEM.
 */
using System;
using System.Security.Cryptography;

namespace QUARITRO;
static class OnlineLisansImza
{
    const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAua52YYa+/fejtciUDzzu
GIWM7L7s3G3A9BoOhj6GVWstwRZ/7Z9L36cJdFPaxvz6y4ZIGgnpSYbMSJUSoLIB
ATbfiZbbLr3bSzTrrRSMH4yhxdGkF48lzepT4vGv2lVvRYUGw+CJsma0LBwafiFX
fayNxaZldbHgIu6uo8117AC2xmyEyo+JsU7QXntIROpH0/uHqTHjfZjv3XKc1nSu
5urlbZ+WLeegoDgzgOIp0mOG8dHI+xNM7F6SfViGW7ZJ0p1YjCAhqlPExaUT1kjI
5LmfSp1SlRxeYLnXUDl4/q07WNn9YIWTS5HHkBCE99cmqCL4iDNNKFeejX0cYtx6
4+Op9Oi8PbVt4BtQCIJOL6WbnS7WAASvPXHT3ofPcnhmo7IaTuQwTcWUFb58SS9x
Up5DEIfEUac34FF+P2m6uy4fqNeywg8ganaJNQ9+l6zv65pJvc4JILEOoHQ7Ro6X
6JDdtFXGEQne5PNVVog5NbTAAEpNSp9ed/2oVAfxydGTAgMBAAE=
-----END PUBLIC KEY-----
""";
    /// <summary>
    /// Both arguments are base64, and the signature covers the decoded payload bytes, not the
    /// base64 text. Malformed base64 and key or crypto errors return false. A null argument raises
    /// ArgumentNullException, which derives from ArgumentException, so it also returns false.
    /// </summary>
    internal static bool Dogrula(string payload, string signature)
    {
        try
        {
            byte[] veri = Convert.FromBase64String(payload);
            byte[] imza = Convert.FromBase64String(signature);
            using RSA rsa = RSA.Create();
            // A fresh key object is imported on each call and disposed by the using declaration.
            rsa.ImportFromPem(PublicKey);
            return rsa.VerifyData(veri, imza, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
