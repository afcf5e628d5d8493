/*
 * Plain data carriers for a draft weighing: a header keyed by station and lot, per-pallet details,
 * producer identity fields, and product rows with weights, with no logic linking them.
 */
using System.Collections.Generic;

namespace SistemaPesaje.Application.Reports.Dtos
{
    /// <summary>
    /// Draft reception weighing for one station and lot, one detail per pallet.
    /// </summary>
    public sealed class PesajeBorradorDto
    {
        public int EstacionId { get; set; }
        /// <summary>
        /// String properties start as empty strings, not null, so readers need no null check unless
        /// a caller assigns null.
        /// </summary>
        public string FolioLote { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string TipoMango { get; set; } = "";

        /// <summary>
        /// Lists start empty, so an unfilled draft enumerates as zero items instead of throwing.
        /// </summary>
        public List<PesajeBorradorDetalleDto> Detalles { get; set; } = new();

        public string NombreCompleto { get; set; } = "";
        public string NombreHuerto { get; set; } = "";
        public string Domicilio { get; set; } = "";
        public string RFC { get; set; } = "";
        public List<PesajeRenglonDto> Renglones { get; set; } = new();
    }

    public sealed class PesajeRenglonDto
    {
        public int IdRenglon { get; set; }
        public string CodigoProducto { get; set; } = "";
        public string NombreProducto { get; set; } = "";
        public string LoteCosecha { get; set; } = "";
        public string FirmaChecador { get; set; } = "";
        public string ManoObraProductor { get; set; } = "";
        public decimal PesoBruto { get; set; }
        public decimal Tara { get; set; }
        /// <summary>
        /// Nothing here derives PesoNeto from PesoBruto and Tara, so whoever fills the row sets all
        /// three.
        /// </summary>
        public decimal PesoNeto { get; set; }
        public int NumeroContenedores { get; set; }
        /// <summary>
        /// Elements are dynamic, so member access on them is resolved at run time and a wrong name
        /// fails only then.
        /// </summary>
        public List<dynamic> Frutos { get; set; } = new();
    }
}
