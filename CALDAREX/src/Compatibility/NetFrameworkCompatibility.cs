#if NETFRAMEWORK
// .NET Framework 4.8 lacks these newer APIs and Polyfill does not supply them; each one keeps the
// meaning it has on current .NET.
using System.Text;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Only marks the methods; their bodies are written below, since no source generator runs for
    /// .NET Framework.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options)
        {
            Pattern = pattern;
            Options = options;
        }

        public string Pattern { get; }
        public RegexOptions Options { get; }
    }
}

namespace CALDAREX.Core
{
    internal static partial class A3CompanyDirectoryCatalog
    {
        private static readonly Regex PhysicalFolderRegex = new(
            "^E\\d{5}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private static readonly Regex PhysicalFolderInRecordRegex = new(
            @"(?<folder>E\d{5})\\", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        private static partial Regex PhysicalFolderPattern() => PhysicalFolderRegex;

        private static partial Regex PhysicalFolderInRecordPattern() => PhysicalFolderInRecordRegex;
    }
}

namespace CALDAREX
{
    internal static class NetFrameworkCompatibility
    {
        private const StringSplitOptions TrimEntriesOption = (StringSplitOptions)2;

        extension(decimal)
        {
            public static decimal Abs(decimal value) => Math.Abs(value);
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => TrimEntriesOption;
        }

        extension(string text)
        {
            public string Replace(string oldValue, string newValue, StringComparison comparisonType)
            {
                if (oldValue.Length == 0)
                {
                    throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
                }

                var builder = new StringBuilder(text.Length);
                int start = 0;
                int index;
                while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    builder.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }

                return builder.Append(text, start, text.Length - start).ToString();
            }

            /// <summary>
            /// The framework's own Split rejects TrimEntries, so the pieces are trimmed here before
            /// empty ones are removed, as current .NET does.
            /// </summary>
            public string[] Split(char separator, StringSplitOptions options)
            {
                IEnumerable<string> parts = text.Split(separator);
                if ((options & TrimEntriesOption) != 0)
                {
                    parts = parts.Select(part => part.Trim());
                }

                if ((options & StringSplitOptions.RemoveEmptyEntries) != 0)
                {
                    parts = parts.Where(part => part.Length > 0);
                }

                return parts.ToArray();
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>
            /// The .NET Framework dialog has no title of its own and always shows the description
            /// inside the dialog, so the setting reads false whatever is asked.
            /// </summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }
}
#endif
