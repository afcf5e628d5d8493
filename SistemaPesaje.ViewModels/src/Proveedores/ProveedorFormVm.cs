/*
 * Editable form model for one supplier, with six bound fields that mirror the Proveedor entity.
 * Each setter goes through SetProperty, so listeners such as ProveedoresViewModel hear every edit.
 * ToEntity and FromEntity copy the same six fields in opposite directions, so a round trip keeps
 * them unchanged.
 */
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;
using System;

namespace SistemaPesaje.ViewModels.Proveedores
{
    public sealed class ProveedorFormVm : ViewModelBase
    {
        private string _codigoProveedor = "";
        public string CodigoProveedor { get => _codigoProveedor; set => SetProperty(ref _codigoProveedor, value); }

        private string _nombreCompleto = "";
        public string NombreCompleto { get => _nombreCompleto; set => SetProperty(ref _nombreCompleto, value); }

        private string _nombreHuerto = "";
        public string NombreHuerto { get => _nombreHuerto; set => SetProperty(ref _nombreHuerto, value); }

        private string _domicilio = "";
        public string Domicilio { get => _domicilio; set => SetProperty(ref _domicilio, value); }

        private string _rfc = "";
        public string RFC { get => _rfc; set => SetProperty(ref _rfc, value); }

        /// <summary>
        /// Defaults to the local time when the form is created, so a new supplier is stamped at
        /// form creation rather than at save.
        /// </summary>
        private DateTime _fechaRegistro = DateTime.Now;
        public DateTime FechaRegistro { get => _fechaRegistro; set => SetProperty(ref _fechaRegistro, value); }

        /// <summary>
        /// Builds a new entity on each call, so later edits to the form do not touch an entity that
        /// was already returned.
        /// </summary>
        public Proveedor ToEntity() => new()
        {
            CodigoProveedor = CodigoProveedor,
            NombreCompleto = NombreCompleto,
            NombreHuerto = NombreHuerto,
            Domicilio = Domicilio,
            RFC = RFC,
            FechaRegistro = FechaRegistro
        };

        /// <summary>
        /// Reads every field from p, so p must not be null.
        /// </summary>
        public static ProveedorFormVm FromEntity(Proveedor p) => new()
        {
            CodigoProveedor = p.CodigoProveedor,
            NombreCompleto = p.NombreCompleto,
            NombreHuerto = p.NombreHuerto,
            Domicilio = p.Domicilio,
            RFC = p.RFC,
            FechaRegistro = p.FechaRegistro
        };
    }
}
