using System;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras
{
    /// <summary>
    /// Form state for a container catalogue entry; the screen binds to these properties, and each
    /// setter goes through SetProperty so edits are tracked.
    /// </summary>
    public sealed class CajaFormVm : ViewModelBase
    {
        private string _nombre = "";
        private decimal _tamanoKg;
        private decimal _pesoKg;
        /// <summary>
        /// The screen shows the own category as "Obvato", while storage uses "Propia"; the two
        /// mapping helpers below translate between them.
        /// </summary>
        private string _categoriaCaja = "Obvato";
        private bool _activa = true;
        /// <summary>
        /// New forms default to the current local time; FromEntity overwrites it with the stored
        /// date.
        /// </summary>
        private DateTime _fechaRegistro = DateTime.Now;
        public int CajaId { get => _cajaId; set => SetProperty(ref _cajaId, value); } private int _cajaId;
        public string Nombre { get => _nombre; set => SetProperty(ref _nombre, value); }
        public decimal TamanoKg { get => _tamanoKg; set => SetProperty(ref _tamanoKg, value); }
        public decimal PesoKg { get => _pesoKg; set => SetProperty(ref _pesoKg, value); }
        public string CategoriaCaja { get => _categoriaCaja; set => SetProperty(ref _categoriaCaja, value); }
        public bool Activa { get => _activa; set => SetProperty(ref _activa, value); }
        public DateTime FechaRegistro { get => _fechaRegistro; set => SetProperty(ref _fechaRegistro, value); }

        public CajaCatalogo ToEntity() => new()
        {
            CajaId = CajaId,
            Nombre = Nombre,
            TamanoKg = TamanoKg,
            PesoKg = PesoKg,
            CategoriaCaja = ToStorageCategoria(CategoriaCaja),
            Activa = Activa,
            FechaRegistro = FechaRegistro
        };

        public static CajaFormVm FromEntity(CajaCatalogo caja) => new()
        {
            CajaId = caja.CajaId,
            Nombre = caja.Nombre,
            TamanoKg = caja.TamanoKg,
            PesoKg = caja.PesoKg,
            CategoriaCaja = ToDisplayCategoria(caja.CategoriaCaja),
            Activa = caja.Activa,
            FechaRegistro = caja.FechaRegistro
        };

        /// <summary>
        /// Anything other than "Proveedor" (any case, surrounding spaces ignored, null treated as
        /// empty) is stored as "Propia", so "Obvato" maps to "Propia".
        /// </summary>
        private static string ToStorageCategoria(string categoria) =>
            string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase) ? "Proveedor" : "Propia";

        /// <summary>
        /// Mirror of the storage mapping: only "Proveedor" survives, and every other stored value,
        /// including "Propia" or null, shows as "Obvato".
        /// </summary>
        private static string ToDisplayCategoria(string categoria) =>
            string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase) ? "Proveedor" : "Obvato";
    }
}
