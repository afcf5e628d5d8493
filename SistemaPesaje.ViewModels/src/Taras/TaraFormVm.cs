/*
 * Holds the editable fields of one tare catalog entry and converts them to and from a TaraCatalogo
 * entity. FromEntity fills a form from a stored record, edits go through the base SetProperty, and
 * ToEntity copies every field back as it is, TipoTara included, with no mapping or checks.
 */
using System;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras
{
    public sealed class TaraFormVm : ViewModelBase
    {
        /// <summary>
        /// A blank form starts as type "Tarima"; loading an entity replaces it with whatever string
        /// is stored.
        /// </summary>
        private string _tipoTara = "Tarima";
        private string _nombre = "";
        private decimal _pesoKg;
        private bool _activa = true;
        /// <summary>
        /// Takes the local time when the form object is created; FromEntity overwrites it with the
        /// stored date.
        /// </summary>
        private DateTime _fechaRegistro = DateTime.Now;
        public int TaraId { get => _taraId; set => SetProperty(ref _taraId, value); } private int _taraId;
        public string TipoTara { get => _tipoTara; set => SetProperty(ref _tipoTara, value); }
        public string Nombre { get => _nombre; set => SetProperty(ref _nombre, value); }
        public decimal PesoKg { get => _pesoKg; set => SetProperty(ref _pesoKg, value); }
        public bool Activa { get => _activa; set => SetProperty(ref _activa, value); }
        public DateTime FechaRegistro { get => _fechaRegistro; set => SetProperty(ref _fechaRegistro, value); }

        public TaraCatalogo ToEntity() => new()
        {
            TaraId = TaraId,
            TipoTara = TipoTara,
            Nombre = Nombre,
            PesoKg = PesoKg,
            Activa = Activa,
            FechaRegistro = FechaRegistro
        };

        public static TaraFormVm FromEntity(TaraCatalogo tara) => new()
        {
            TaraId = tara.TaraId,
            TipoTara = tara.TipoTara,
            Nombre = tara.Nombre,
            PesoKg = tara.PesoKg,
            Activa = tara.Activa,
            FechaRegistro = tara.FechaRegistro
        };
    }
}
