/*
 * Tests the viewer's SQLite year cache, the repository that queries it and the master settings
 * database. XDG_DATA_HOME points at a temporary folder, so every cache file lands in a per-test
 * location. Each test builds the 2024 cache from the fixture year written by
 * A3AnnualPackageBuilderTests.WriteYear and then queries it through SqliteViewerRepository. The
 * constructor redirects the variable and checks that the cache directory follows it, and Dispose,
 * which xUnit calls after each test, puts the earlier value back.
 */
using CALDAREX.Viewer;

namespace CALDAREX.Tests;

/// <summary>
/// Mono takes the user's local application data folder from XDG_DATA_HOME, so each test works in a
/// folder of its own.
/// </summary>
public class ViewerTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor overwrites the variable so Dispose can restore it; a null
    /// value restores it to unset.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = A3TestFiles.NewDirectory();

    public ViewerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Fails at once if the cache location is not derived from the redirected variable, which
        // would let tests write outside the per-test folder.
        Assert.StartsWith(_dataHome, ViewerCacheLocator.CacheDirectory);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);

    /// <summary>
    /// The company's Id is generated here and compared again after the master-database round trip.
    /// </summary>
    private static ViewerCompany Company() => new()
    {
        Name = "Empresa Uno",
        A3CompanyCode = "00001",
        DataDirectory = A3AnnualPackageBuilderTests.WriteYear()
    };

    [Fact]
    public async Task Data_update_builds_the_year_database_and_keeps_the_previous_one_as_backup()
    {
        var company = Company();

        var first = await new A3SqliteCacheBuilder().BuildAsync(company, 2024);
        var metadata = new SqliteViewerRepository(first.DatabasePath).LoadMetadata();
        // The second build of the same year finds the earlier database, so BackupPath is set,
        // whereas the first build leaves it null.
        var second = await new A3SqliteCacheBuilder().BuildAsync(company, 2024);

        Assert.Equal(ViewerCacheLocator.GetDatabasePath(company, 2024), first.DatabasePath);
        Assert.Null(first.BackupPath);
        Assert.Equal(("Empresa Uno", "00001", 2024, 7), (metadata.CompanyName, metadata.CompanyCode, metadata.Exercise, metadata.AccountDigits));
        Assert.Equal((3, 4, 7), (metadata.Accounts, metadata.Entries, metadata.Movements));
        Assert.Equal((2, 1, 1), (metadata.UnbalancedEntries, metadata.MonetaryDifferenceEntries, metadata.IncompleteEntries));
        Assert.True(File.Exists(second.BackupPath));
        Assert.True(File.Exists(second.DatabasePath));
    }

    [Fact]
    public async Task Repository_filters_entries_and_shows_running_balances_lines_and_months()
    {
        var result = await new A3SqliteCacheBuilder().BuildAsync(Company(), 2024);
        var repository = new SqliteViewerRepository(result.DatabasePath);
        // Local helper that reduces a query result to its Asiento numbers so that filters can be
        // compared as short sequences.
        IEnumerable<long> Entries(ViewerQuery query) => repository.FindEntries(query).Select(entry => entry.Asiento);

        Assert.Equal(new[] { 2L }, Entries(new ViewerQuery(null, null, null, null, null, UnbalancedOnly: true)));
        Assert.Equal(new[] { 3L }, Entries(new ViewerQuery(null, null, null, null, null, false, IncompleteOnly: true)));
        // An account written with a dot still selects entry 1, which comes back twice.
        Assert.Equal(new[] { 1L, 1L }, Entries(new ViewerQuery("572.0", null, null, null, null, false)));
        // Matching ignores case, accents and word order: "NANDU cafe" finds the description
        // "Factura CAFÉ Ñandú".
        Assert.Equal(new[] { 1L }, Entries(new ViewerQuery(null, null, "NANDU cafe", null, null, false)));
        // The range 6–31 January leaves out entry 1, which is dated 5 January.
        Assert.Equal(new[] { 2L, 3L }, Entries(new ViewerQuery(null, null, null, new DateTime(2024, 1, 6), new DateTime(2024, 1, 31), false)));

        var movements = repository.FindMovements(new ViewerQuery("4300001", null, null, null, null, false));
        // The running balance steps by +100, +50, 0 and −30, so each value carries the previous
        // one forward.
        Assert.Equal(new[] { 100m, 150m, 150m, 120m }, movements.Select(movement => movement.SaldoAcumulado));

        var firstEntry = repository.FindEntries(new ViewerQuery(null, null, null, null, null, false))[0];
        Assert.Equal(new[] { "4300001", "5720000" }, repository.GetEntryLines(firstEntry.EntryId).Select(line => line.Cuenta));

        // Searching "430" yields exactly one account, whose monthly balances match the running
        // balances above.
        var account = Assert.Single(repository.FindAccounts("430", null));
        var months = repository.GetAccountMonthly(account.AccountId);
        // Twelve rows from Enero to Diciembre, with December holding the same closing balance of
        // 120 as the last running balance.
        Assert.Equal(12, months.Count);
        Assert.Equal(("Enero", 150m), (months[0].Month, months[0].Balance));
        Assert.Equal(("Diciembre", 120m), (months[11].Month, months[11].Balance));
    }

    [Fact]
    public async Task Repository_refuses_an_account_code_with_letters()
    {
        var result = await new A3SqliteCacheBuilder().BuildAsync(Company(), 2024);

        // Account codes must be digits only, so a letter raises ArgumentException instead of
        // returning rows.
        var error = Assert.Throws<ArgumentException>(() => new SqliteViewerRepository(result.DatabasePath).FindAccounts("43A", null));

        Assert.StartsWith("La cuenta debe contener hasta 7 dígitos", error.Message);
    }

    [Fact]
    public void Master_database_keeps_the_companies_and_the_selection()
    {
        var settings = ViewerMasterDatabase.Load();
        var company = Company();
        settings.Companies.Add(company);
        // The second company is disabled to show that the ViewerEnabled flag survives Save and
        // Load.
        settings.Companies.Add(new ViewerCompany { Name = "Otra", A3CompanyCode = "00002", DataDirectory = "/datos", ViewerEnabled = false });
        settings.SelectedCompanyId = company.Id;
        settings.SelectedExercise = 2023;

        ViewerMasterDatabase.Save(settings);
        var loaded = ViewerMasterDatabase.Load();

        Assert.Equal((company.Id, 2023), (loaded.SelectedCompanyId, loaded.SelectedExercise));
        // Companies come back in the order they were added, together with their enabled flags.
        Assert.Equal(new[] { ("Empresa Uno", "00001", true), ("Otra", "00002", false) },
            loaded.Companies.Select(item => (item.Name, item.A3CompanyCode, item.ViewerEnabled)));
    }
}
