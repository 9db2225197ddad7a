using System;
using System.Text;
using System.ComponentModel;

namespace SeldaVio {
  /// <summary>
  /// Static helpers that translate device kinds and enum values to and from display or search text.
  /// </summary>
  public sealed class Enumerations {
    /// <summary>
    /// Maps a search kind to the discovery type string sent in a search; All uses the generic
    /// root-device target. Unmapped values yield an empty string, not an exception.
    /// </summary>
    public static string GetDeviceType(SearchType t) {
      switch (t) {
        case SearchType.All:
          return "upnp:rootdevice";
        case SearchType.Decoder:
          return "urn:schemas-dranetia-com:device:Decoder:1";
        case SearchType.Encoder:
          return "urn:schemas-dranetia-com:device:Encoder:1";
        case SearchType.MDD:
          return "urn:schemas-dranetia-com:device:MDD:1";
        case SearchType.NVR:
          return "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1";
        case SearchType.RemoteUI:
          return "urn:schemas-dranetia-com:device:RemoteUI:1";
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// Returns all text values associated with each
    /// entry in the enum passed in t
    /// </summary>
    /// <param name="t">The type of enum to retrieve the text values for</param>
    /// <returns></returns>
    public static string[] GetEnumTextValues(Type t) {
      // Output order follows Enum.GetValues, which sorts by underlying value rather than
      // declaration order.
      Array values = Enum.GetValues(t);
      string[] texts = new string[values.Length];
      for (int i = 0; i < values.Length; i++) {
        texts[i] = ToString((Enum)values.GetValue(i));
      }

      return texts;
    }

    /// <summary>
    /// Returns a text value from the value passed in the 
    /// value parameter
    /// </summary>
    /// <param name="value">An enum value</param>
    /// <returns></returns>
    public static string ToString(Enum value) {
      // Uses the first DescriptionAttribute when present, otherwise the member name. A value with
      // no named member, such as a combined flag or an out-of-range cast, finds no field, so
      // GetField returns null and this line throws.
      object[] descriptionAttributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), true);
      if (descriptionAttributes.Length > 0) {
        return (((DescriptionAttribute)descriptionAttributes[0]).Description);
      } else {
        return (value.ToString());
      }
    }

    /// <summary>
    /// Returns an enum value from the value passed in t
    /// </summary>
    /// <param name="t">The type to retrieve the object from</param>
    /// <param name="value">string value of the enum text</param>
    /// <returns></returns>

    public static Enum FromString(Type t, string value) {
      // Linear search comparing display text exactly and case-sensitively. If two members share a
      // description, the first in value order wins.
      Array values = Enum.GetValues(t);
      foreach (Enum item in values) {
        if (ToString(item) == value) {
          return item;
        }
      }

      // Reached when no member's text matches, including for a null value.
      throw new ArgumentOutOfRangeException("value");
    }
  }
}
