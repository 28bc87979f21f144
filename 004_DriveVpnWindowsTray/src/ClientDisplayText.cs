using System.Globalization;

namespace Drive.Vpn.Windows.Tray;

internal static class ClientDisplayText
{
    /// <summary>
    /// Makes server or user supplied text safe to show: null becomes empty, control characters other
    /// than line breaks and tabs are dropped, and so are invisible format characters such as
    /// right-to-left overrides that could disguise the text.
    /// </summary>
    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        return string.Concat(value.Where(character =>
            character is '\r' or '\n' or '\t' ||
            (!char.IsControl(character) &&
                CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format)));
    }
}
