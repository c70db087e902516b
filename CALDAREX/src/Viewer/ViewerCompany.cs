/*
 * Holds one configured company with a fresh 32-hex-digit Guid as its default Id; ToString shows
 * the name with its A3 code, or a generic label with the code when the name is blank.
 */
namespace CALDAREX.Viewer;

public sealed class ViewerCompany
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string A3CompanyCode { get; set; } = string.Empty;
    public string DataDirectory { get; set; } = string.Empty;
    public bool ViewerEnabled { get; set; } = true;
    public bool ExportEnabled { get; set; } = true;
    public override string ToString()
        => string.IsNullOrWhiteSpace(Name)
            ? "Empresa A3 " + A3CompanyCode
            : Name + " · A3 " + A3CompanyCode;
}
