using System.Globalization;
using System.Text;

namespace CALDAREX.Viewer;

/// <summary>
/// The form of text stored in and searched against the Search* columns: lower case, no accents,
/// single spaces, so "COMPAÑÍA  Uno" and "compania uno" match.
/// </summary>
public static class TextSearchNormalizer
{
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text!.Length);
        var pendingSpace = false;
        // Decomposing splits an accented letter into the letter and its mark, and the mark is
        // dropped: Ñ becomes N.
        foreach (var character in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            if (char.IsWhiteSpace(character))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }
}

/// <summary>
/// An account code as typed in the viewer: Exact when it names one account, otherwise a prefix.
/// </summary>
public readonly record struct AccountCodeFilter(string Value, bool Exact);

public static class AccountCodeNormalizer
{
    /// <summary>
    /// A dot stands for the zeros that bring the code to accountDigits: "430.1" with 7 digits is
    /// 4300001, exact. Digits alone are exact at full length and a prefix when shorter.
    /// </summary>
    public static AccountCodeFilter Normalize(string? text, int accountDigits)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new AccountCodeFilter(string.Empty, false);
        }

        var parts = text!.Trim().Split('.');
        var digits = string.Concat(parts);
        if (parts.Length > 2 || digits.Length == 0 || digits.Length > accountDigits || !digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException($"La cuenta debe contener hasta {accountDigits} dígitos, con un punto opcional en lugar de los ceros (o quedar vacía para todas).");
        }

        return parts.Length == 2
            ? new AccountCodeFilter(parts[0] + new string('0', accountDigits - digits.Length) + parts[1], true)
            : new AccountCodeFilter(digits, digits.Length == accountDigits);
    }
}
