namespace CALDAREX.Viewer;

/// <summary>
/// The viewer's company list and selection, kept by ViewerMasterDatabase in the same CALDAREX
/// folder as the user preferences.
/// </summary>
public sealed class ViewerSettings
{
    public static string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALDAREX", "viewer.db");

    public string SelectedCompanyId { get; set; } = string.Empty;
    public int SelectedExercise { get; set; } = DateTime.Today.Year;
    public List<ViewerCompany> Companies { get; } = new();
}
