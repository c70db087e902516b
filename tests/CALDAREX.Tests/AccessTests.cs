using System.Diagnostics;
using CALDAREX.Export;

namespace CALDAREX.Tests;

public class AccessTests
{
    private static (int ExitCode, string Error) RunWriter(params string[] arguments)
    {
        // Each argument is quoted so paths with spaces arrive as one argument.
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "AccessWriter.exe"),
            string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        })!;
        // Standard error is read to the end before waiting for the exit.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Trim());
    }

    [Fact]
    public void Writer_answers_bad_arguments_with_usage_and_a_bad_request_with_its_message()
    {
        var request = Path.Combine(A3TestFiles.NewDirectory(), "peticion.json");
        File.WriteAllText(request, "{ no es json");

        var usage = RunWriter();
        var extraArgument = RunWriter("--actualizar-plantilla");
        var invalid = RunWriter(request);

        // Exit code 2 answers no arguments and --actualizar-plantilla; 1 answers a request file
        // that isn't valid JSON.
        Assert.Equal(2, usage.ExitCode);
        Assert.StartsWith("Uso: AccessWriter <peticion.json>", usage.Error);
        Assert.Equal(2, extraArgument.ExitCode);
        Assert.Equal(1, invalid.ExitCode);
        Assert.StartsWith("La petición no es un JSON válido:", invalid.Error);
    }

    [Fact]
    public async Task Access_export_fails_with_the_writer_message_and_leaves_the_target_as_it_was()
    {
        var package = new A3AnnualPackageBuilder().Build(A3AnnualPackageBuilderTests.WriteYear(), "00001", 2024);
        var directory = A3TestFiles.NewDirectory();
        var target = Path.Combine(directory, "anual.accdb");
        File.WriteAllText(target, "versión anterior");

        // With false the existing target is refused with an IOException; with true the writer runs
        // and must fail.
        await Assert.ThrowsAsync<IOException>(() => new AccessExportService().ExportAsync(package, target, false));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new AccessExportService().ExportAsync(package, target, true));

        Assert.StartsWith("No se pudo crear la base de datos Access: ", error.Message);
        // A failed export must leave no extra file behind and the old contents as they were.
        Assert.Equal(new[] { target }, Directory.GetFiles(directory));
        Assert.Equal("versión anterior", File.ReadAllText(target));
    }
}
