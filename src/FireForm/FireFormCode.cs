// The parts of the FireForm host's shared library FireFormCode that the W-3 form uses.
using System.Linq;
using System.Text.RegularExpressions;

namespace FireFormCode {
    public static class StringExtensions {
        public static string Truncate(this string value, int maxLength) {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static bool IsEmpty(this string value) {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsMatch(this string value, string pattern) {
            return value != null && Regex.IsMatch(value, pattern);
        }

        public static bool IsEqual(this string value, string other) {
            return string.Equals(value, other);
        }
    }

    public class CityStateZipCountryFormatter {
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }

        // "City, ST ZIP", with the country after it when it is not US.
        public string Format() {
            var stateZip = string.Join(" ", new[] { State, Zip }.Where(part => !part.IsEmpty()));
            var country = Country.IsEqual("US") ? null : Country;
            return string.Join(", ", new[] { City, stateZip, country }.Where(part => !part.IsEmpty()));
        }
    }
}
