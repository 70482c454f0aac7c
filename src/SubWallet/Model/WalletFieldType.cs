using System;

namespace Galvira.SubWallet.Model {
  public enum WalletFieldType {
    Text,           // conventional string
    Password,
    Number,         // integer
    Decimal,        // like decimal number
    Choice,         // pull down
    Date,
    SubHeader,
    Token,
    Multiline,
    URL,
    Phone,
    EMail
  }
}
