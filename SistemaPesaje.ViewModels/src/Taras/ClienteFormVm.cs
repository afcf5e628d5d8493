/*
 * Holds the editable fields of one client catalog entry and converts them to and from a
 * ClienteCatalogo entity. FromEntity fills a form from a stored record, edits go through the base
 * SetProperty, and ToEntity copies the values back unchanged, with no trimming or checks.
 */
using System;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;

namespace SistemaPesaje.ViewModels.Taras
{
    public sealed class ClienteFormVm : ViewModelBase
    {
        private string _claveCliente = "";
        private string _nombreCliente = "";
        private bool _activa = true;
        /// <summary>
        /// A blank form takes the local time at which it is created as its registration date.
        /// </summary>
        private DateTime _fechaRegistro = DateTime.Now;
        public int ClienteId { get => _clienteId; set => SetProperty(ref _clienteId, value); } private int _clienteId;
        public string ClaveCliente { get => _claveCliente; set => SetProperty(ref _claveCliente, value); }
        public string NombreCliente { get => _nombreCliente; set => SetProperty(ref _nombreCliente, value); }
        public bool Activa { get => _activa; set => SetProperty(ref _activa, value); }
        public DateTime FechaRegistro { get => _fechaRegistro; set => SetProperty(ref _fechaRegistro, value); }

        public ClienteCatalogo ToEntity() => new()
        {
            ClienteId = ClienteId,
            ClaveCliente = ClaveCliente,
            NombreCliente = NombreCliente,
            Activa = Activa,
            FechaRegistro = FechaRegistro
        };

        /// <summary>
        /// The initializer runs after the field defaults, so a loaded record keeps its stored date
        /// and active flag.
        /// </summary>
        public static ClienteFormVm FromEntity(ClienteCatalogo cliente) => new()
        {
            ClienteId = cliente.ClienteId,
            ClaveCliente = cliente.ClaveCliente,
            NombreCliente = cliente.NombreCliente,
            Activa = cliente.Activa,
            FechaRegistro = cliente.FechaRegistro
        };
    }
}
