namespace CALDAREX.Viewer;

/// <summary>
/// Where the viewer keeps one SQLite database per company and exercise, and the copies that each
/// update leaves of the one it replaces.
/// </summary>
public static class ViewerCacheLocator
{
    public static string CacheDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDAREX", "Cache");

    public static string GetDatabasePath(ViewerCompany company, int exercise)
        => Path.Combine(CacheDirectory, $"{company.Id}_{exercise}.db");

    /// <summary>
    /// A time-stamped name in the Backups folder below the cache; the builder creates the folder.
    /// </summary>
    public static string GetBackupPath(string databasePath)
        => Path.Combine(CacheDirectory, "Backups",
            $"{Path.GetFileNameWithoutExtension(databasePath)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(databasePath)}");
}
