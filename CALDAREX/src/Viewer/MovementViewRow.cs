/*
 * Holds one movement line as init-only values, tied to its entry through EntryId. The only derived
 * value is a label recomputed from SaldoAcumulado on each read.
 */
using System;

namespace CALDAREX.Viewer
{
    public sealed class MovementViewRow
    {
        public long MovementId { get; init; }
        public long EntryId { get; init; }
        public DateTime Fecha { get; init; }
        public long Asiento { get; init; }
        public int Linea { get; init; }

        public string Cuenta { get; init; } = string.Empty;
        public string Descripcion { get; init; } = string.Empty;
        public string Concepto { get; init; } = string.Empty;
        public string Documento { get; init; } = string.Empty;
        public string Contrapartida { get; init; } = string.Empty;
        public string Fichero { get; init; } = string.Empty;

        public decimal Debe { get; init; }
        public decimal Haber { get; init; }
        public decimal Movimiento { get; init; }
        public decimal SaldoAcumulado { get; init; }

        /// <summary>
        /// The sign of the stored running balance picks the label: 150.00 gives Deudor, -20.00
        /// gives Acreedor, and exactly zero gives Saldado.
        /// </summary>
        public string Naturaleza =>
            SaldoAcumulado > 0m ? "Deudor" :
            SaldoAcumulado < 0m ? "Acreedor" :
            "Saldado";
    }
}
