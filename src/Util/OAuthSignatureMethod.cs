/*
 * Lists the three OAuth signature methods: plain text, HMAC-SHA1 and RSA-SHA1.
 */
namespace Galvira.Util {
  public enum OAuthSignatureMethod {
    PlainText,
    HMacSha1,
    RsaSha1,
  }
}
