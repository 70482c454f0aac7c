/*
 * Names the six JSON value kinds; Null is zero, the default.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galvira.Util {
  public enum JsonType {
    Null,
    Object,
    Array,
    String,
    Number,
    Boolean,
  }
}
