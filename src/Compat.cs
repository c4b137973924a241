using System.Security.Cryptography;
using System.Text;

namespace PrintingPro;

/// <summary>
/// Members the sources use that .NET Framework 4.8 lacks and the Polyfill package does not supply.
/// </summary>
public static class Compat
{
    static ToolTip? hints;
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        { using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm); return derive.GetBytes(outputLength); }
    }
    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new StringBuilder(); int at = 0, found;
            while ((found = text.IndexOf(oldValue, at, comparison)) >= 0) { result.Append(text, at, found - at).Append(newValue); at = found + oldValue.Length; }
            return result.Append(text, at, text.Length - at).ToString();
        }
    }
    /// <summary>Windows Forms 4.8 has no placeholder, so the hint is shown as the box's tooltip.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText { get => (hints ??= new()).GetToolTip(box); set => (hints ??= new()).SetToolTip(box, value); }
    }
}
