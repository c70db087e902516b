namespace CALDAREX.Viewer;

/// <summary>
/// Snapshot de progreso para actualizacion de datos SQL desde modales.
/// Percentage: porcentaje reportado por el proceso en marcha.
/// Phase: descripcion corta de la fase actual (ej. "Conectando", "Ejecutando dbo.usp... ").
/// Detail: detalle adicional (ruta, objeto actual).
/// </summary>
public sealed record DataUpdateProgress(int Percentage, string Phase, string Detail);
