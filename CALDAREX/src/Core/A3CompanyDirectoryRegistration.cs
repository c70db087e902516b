/*
 * Holds four strings as one immutable value with by-value equality.
 */
namespace CALDAREX.Core;

internal sealed record A3CompanyDirectoryRegistration(
    string Company,
    string CompanyName,
    string PhysicalFolder,
    string SourceFile);
