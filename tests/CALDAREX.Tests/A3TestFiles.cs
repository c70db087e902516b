using System.Buffers.Binary;
using System.Globalization;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALDAREX.Tests;

/// <summary>
/// Writes A3 movement files in the layout that A3RecordDecoder reads: a 128-byte header, then
/// 132-byte records.
/// </summary>
internal static class A3TestFiles
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    public static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "caldarex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// reference carries the entry in its upper digits and the line in digits 3-5:
    /// 1234500100 is entry 12345, reference line 1.
    /// </summary>
    public static byte[] Record(DateTime date, uint reference, string account, char debitOrCredit, decimal amount,
        string text = "", byte status = 0x40, ushort line = 1, string? amountText = null, string document = "")
    {
        var record = new byte[132];
        record[0] = status;
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(2), (uint)(date.Year * 10000 + date.Month * 100 + date.Day));
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(6), reference);
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(11), line);
        Latin1.GetBytes(text.PadRight(30)).CopyTo(record, 15);
        Latin1.GetBytes(document.PadRight(10)).CopyTo(record, 45);
        var accountNumber = ulong.Parse(account.PadRight(12, '0'), CultureInfo.InvariantCulture);
        for (var index = 0; index < 5; index++)
        {
            record[55 + index] = (byte)(accountNumber >> (8 * (4 - index)));
        }
        record[60] = (byte)debitOrCredit;
        Encoding.ASCII.GetBytes(amountText ?? ((long)(amount * 100)).ToString("D14", CultureInfo.InvariantCulture)).CopyTo(record, 61);
        return record;
    }

    /// <summary>
    /// Writes {company}{last digit of year}{month token}A.DAT with the given records.
    /// </summary>
    public static void WriteMonth(string directory, string company, int year, int month, params byte[][] records)
    {
        var token = "123456789ONI"[month - 1];
        using var output = File.Create(Path.Combine(directory, $"{company}{year % 10}{token}A.DAT"));
        output.Write(new byte[128], 0, 128);
        foreach (var record in records)
        {
            output.Write(record, 0, record.Length);
        }
    }

    /// <summary>
    /// Runs the action with standard output and error captured, and returns its result and both
    /// texts.
    /// </summary>
    public static (int Result, string Output, string Error) Capture(Func<int> action)
    {
        var previousOut = Console.Out;
        var previousError = Console.Error;
        using var output = new StringWriter();
        using var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (action(), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }
}
