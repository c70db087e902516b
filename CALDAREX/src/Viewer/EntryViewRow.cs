/*
 * Holds one entry's summary as init-only values set by whoever creates the row. Diferencia and
 * Cuadrado are stored as given, not computed here.
 */
using System;

namespace CALDAREX.Viewer
{
    public sealed class EntryViewRow
    {
        public long EntryId { get; init; }
        public DateTime Fecha { get; init; }
        public long Asiento { get; init; }
        /// <summary>
        /// Text fields default to empty rather than null when the initializer omits them.
        /// </summary>
        public string Concepto { get; init; } = string.Empty;
        public string Documento { get; init; } = string.Empty;
        public int Lineas { get; init; }
        public decimal Debe { get; init; }
        public decimal Haber { get; init; }
        public decimal Diferencia { get; init; }
        public bool Cuadrado { get; init; }
    }
}
