/*
 * Rebuilds the most recently updated weighing draft as a PesajeBorradorDto by chaining queries on
 * one connection. The draft table supplies only a supplier code, and that code then selects the
 * supplier's header fields, every weighing row stored under it, and, row by row, each row's fruit
 * breakdown. The connection is disposed when the method returns.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed partial class PesajeRepository : IPesajeRepository
    {
        public async Task<PesajeBorradorDto?> ObtenerBorradorAsync()
        {
            using var cn = _factory.Create();

            // Only the supplier code of the newest draft is read; when no draft exists the method
            // returns null without running further queries.
            string? cod = await cn.QueryFirstOrDefaultAsync<string>(
                "SELECT TOP (1) CodigoProveedor FROM dbo.PesajesBorrador ORDER BY FechaActualizacion DESC");

            if (cod is null) return null;

            dynamic? c = await cn.QueryFirstOrDefaultAsync(
                "SELECT CodigoProveedor, NombreCompleto, NombreHuerto, Domicilio, RFC FROM dbo.Proveedores WHERE CodigoProveedor=@c",
                new { c = cod });

            // A draft whose supplier code matches no supplier also yields null, so callers cannot
            // tell it apart from having no draft.
            if (c is null) return null;

            // Rows are picked by supplier code, not by any draft key, and ordering by IdRenglon
            // fixes their order in the DTO list.
            var renglones = (await cn.QueryAsync(
                @"SELECT IdRenglon, CodigoProducto, NombreProducto, LoteCosecha, FirmaChecador, ManoObraProductor,
                         PesoBruto, Tara, PesoNeto, NumeroContenedores
                  FROM dbo.PesajeRenglones
                  WHERE CodigoProveedor=@c
                  ORDER BY IdRenglon",
                new { c = cod })).ToList();

            var det = new PesajeBorradorDto
            {
                CodigoProveedor = c.CodigoProveedor,
                NombreCompleto = c.NombreCompleto,
                NombreHuerto = c.NombreHuerto,
                Domicilio = c.Domicilio,
                RFC = c.RFC,
                Renglones = renglones.Select(r => new PesajeRenglonDto
                {
                    IdRenglon = r.IdRenglon,
                    CodigoProducto = r.CodigoProducto,
                    NombreProducto = r.NombreProducto,
                    LoteCosecha = r.LoteCosecha,
                    FirmaChecador = r.FirmaChecador,
                    ManoObraProductor = r.ManoObraProductor,
                    PesoBruto = r.PesoBruto,
                    Tara = r.Tara,
                    PesoNeto = r.PesoNeto,
                    NumeroContenedores = r.NumeroContenedores
                }).ToList()
            };

            // One extra query per row: with three rows, three fruit queries follow the three
            // earlier ones, six round trips in total.
            foreach (PesajeRenglonDto r in det.Renglones)
            {
                // Each fruit record becomes an anonymous object typed as dynamic, so its values
                // keep whatever types Dapper read and are reached by member name.
                r.Frutos = (await cn.QueryAsync(
                    @"SELECT IdEsquema, HBU, Extra, Primera, Segunda, Desecho, Diferencia
                      FROM dbo.PesajeRenglonFrutos
                      WHERE IdRenglon = @Id",
                    new { Id = r.IdRenglon })).Select(f => (dynamic)new
                    {
                        f.IdEsquema,
                        f.HBU,
                        f.Extra,
                        f.Primera,
                        f.Segunda,
                        f.Desecho,
                        f.Diferencia
                    }).ToList();
            }

            return det;
        }
    }
}
