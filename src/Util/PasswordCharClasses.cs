/*
 * Defines combinable password character-class flags and a separate, single-choice password mode.
 */
using System;
using System.Text;

namespace Galvira.Util {

  /// <summary>
  /// Each class is its own bit, so Digits | Upper is 5.
  /// </summary>
  [Flags]
  public enum PasswordCharClasses {
    None = 0,
    Digits = 1,
    Lower = 2,
    Upper = 4,
    Ascii = 8,
    Latin = 16,
  }

  public enum PasswordMode {
    Digits,
    Text,
    Random,
    Crazy,
  }
}
