/*
 * Orders password ratings from None up to VeryStrong as ascending integers.
 */
namespace Galvira.Util {
  public enum PasswordRating {
    None,
    Weak,
    Medium,
    Strong,
    VeryStrong,
  }
}
