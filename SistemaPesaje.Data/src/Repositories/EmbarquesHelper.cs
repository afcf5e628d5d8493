using System.Data.Common;
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

/// <summary>
/// Shipment statements shared by EmbarquesRepository (SQL Server) and SqliteEmbarquesRepository.
/// Both databases have the same shipment tables and columns, so each statement is written once and
/// takes the table prefix ("dbo." or "") and the statement that reads the id of the row just
/// inserted. Schema, demo limit and box movements stay in the repositories.
/// </summary>
internal static class EmbarquesHelper
{
    /// <summary>
    /// Origin that marks a pallet with no lot; it is stored as an origin row but takes nothing
    /// from any lot's reject.
    /// </summary>
    private const string LoteSalidaLibre = "SL";
    public const string ObservacionesSalida = "Salida automática por embarque.";

    /// <summary>
    /// Folios of saved shipments and of drafts both count, so a folio handed to an open draft is
    /// not issued again: with R00007 saved and R00008 in a draft the result is R00009.
    /// </summary>
    public static async Task<string> ObtenerSiguienteFolioAsync(DbConnection cn, string p, string prefijo)
    {
        prefijo = PesajeRepository.NormalizarPrefijo(prefijo, "R");
        var folios = await cn.QueryAsync<string>($@"SELECT FolioEmbarque FROM {p}Embarques WHERE FolioEmbarque LIKE @Pattern
UNION ALL
SELECT FolioEmbarque FROM {p}EmbarquesBorrador WHERE FolioEmbarque LIKE @Pattern;", new { Pattern = prefijo + "%" });
        return $"{prefijo}{PesajeRepository.ObtenerSiguienteConsecutivo(folios, prefijo):00000}";
    }

    /// <summary>
    /// A lot's reject kg (both reject types) less what saved shipments took from it, never below 0.
    /// An origin row with 0 kg takes an even share of its pallet, the rule the reports use. Drafts
    /// are not subtracted. A null list returns every lot; lots are matched ignoring case. Every
    /// figure is 0.0 rather than 0 so SQLite returns reals on every row, which Dapper needs.
    /// </summary>
    public static async Task<List<EmbarqueLoteDisponibilidadDto>> ObtenerDisponibilidadAsync(DbConnection cn, string p, IEnumerable<string>? lotesOrigen)
    {
        var sql = $@"WITH Rezaga AS
(
    SELECT FolioLote, SUM(PesoKg) AS KgRezagaTotal
    FROM {p}SalidasDetalle
    WHERE TipoSalida IN (1, 2)
    GROUP BY FolioLote
),
Embarcado AS
(
    SELECT
        UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) AS FolioLote,
        SUM(
            CASE
                WHEN COALESCE(o.PesoKg, 0) > 0 THEN o.PesoKg
                WHEN c.TotalOrigenes > 0 THEN d.PesoKg / c.TotalOrigenes
                ELSE 0.0
            END
        ) AS KgEmbarcado
    FROM {p}EmbarquesDetalleOrigen o
    INNER JOIN {p}EmbarquesDetalle d ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
    INNER JOIN
    (
        SELECT EmbarqueDetalleId, COUNT(*) AS TotalOrigenes
        FROM {p}EmbarquesDetalleOrigen
        GROUP BY EmbarqueDetalleId
    ) c ON c.EmbarqueDetalleId = o.EmbarqueDetalleId
    WHERE UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) <> @LoteSalidaLibre
    GROUP BY UPPER(LTRIM(RTRIM(o.FolioLoteOrigen)))
)
SELECT
    l.FolioLote,
    COALESCE(r.KgRezagaTotal, 0.0) AS KgRezagaTotal,
    COALESCE(e.KgEmbarcado, 0.0) AS KgEmbarcado,
    CASE
        WHEN COALESCE(r.KgRezagaTotal, 0.0) - COALESCE(e.KgEmbarcado, 0.0) < 0 THEN 0.0
        ELSE COALESCE(r.KgRezagaTotal, 0.0) - COALESCE(e.KgEmbarcado, 0.0)
    END AS KgDisponible
FROM {p}Lotes l
LEFT JOIN Rezaga r ON r.FolioLote = l.FolioLote
LEFT JOIN Embarcado e ON e.FolioLote = UPPER(l.FolioLote)
WHERE @Todos = 1 OR UPPER(l.FolioLote) IN @Lotes
ORDER BY l.FolioLote;";

        var lotes = NormalizarLotes(lotesOrigen ?? []).Select(x => x.ToUpperInvariant()).ToList();
        return (await cn.QueryAsync<EmbarqueLoteDisponibilidadDto>(sql, new { LoteSalidaLibre, Todos = lotesOrigen == null, Lotes = lotes })).ToList();
    }

    /// <summary>
    /// Totals over every lot; FolioLote stays empty.
    /// </summary>
    public static async Task<EmbarqueLoteDisponibilidadDto> ObtenerDisponibilidadGlobalAsync(DbConnection cn, string p)
    {
        var lotes = await ObtenerDisponibilidadAsync(cn, p, null);
        return new EmbarqueLoteDisponibilidadDto
        {
            KgRezagaTotal = lotes.Sum(x => x.KgRezagaTotal),
            KgEmbarcado = lotes.Sum(x => x.KgEmbarcado),
            KgDisponible = lotes.Sum(x => x.KgDisponible)
        };
    }

    public static async Task<IReadOnlyList<string>> ObtenerLotesOrigenInexistentesAsync(DbConnection cn, string p, IEnumerable<string> lotesOrigen)
    {
        var lotes = NormalizarLotes(lotesOrigen);
        var existentes = (await cn.QueryAsync<string>($"SELECT FolioLote FROM {p}Lotes WHERE UPPER(FolioLote) IN @Lotes;",
            new { Lotes = lotes.Select(x => x.ToUpperInvariant()).ToList() })).ToList();
        return lotes.Where(x => !existentes.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// One draft per station: the station's draft, whatever its folio, is replaced with this
    /// header and these lines and origins.
    /// </summary>
    public static async Task GuardarBorradorAsync(DbConnection cn, DbTransaction tx, string p, string identidad,
        string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles)
    {
        await BorrarBorradorAsync(cn, tx, p, estacionId, null);
        var borradorId = await cn.ExecuteScalarAsync<int>($@"INSERT INTO {p}EmbarquesBorrador (FolioEmbarque, Destino, EstacionId, RegistrarMovimientoCajas)
VALUES (@FolioEmbarque, @Destino, @EstacionId, @RegistrarMovimientoCajas);
{identidad}",
            new { FolioEmbarque = (folioEmbarque ?? "").Trim(), Destino = (destino ?? "").Trim(), EstacionId = estacionId, RegistrarMovimientoCajas = registrarMovimientoCajas }, tx);
        await InsertarDetallesAsync(cn, tx, p, identidad, "EmbarquesBorrador", "BorradorId", "BorradorDetalleId", borradorId, detalles);
    }

    /// <summary>
    /// Null when the station has no draft. Lines and origins keep the order they were saved in.
    /// </summary>
    public static async Task<EmbarqueBorradorDto?> ObtenerBorradorPendienteAsync(DbConnection cn, string p, int estacionId)
    {
        var borrador = await cn.QueryFirstOrDefaultAsync<EmbarqueBorradorDto>($@"SELECT BorradorId, FolioEmbarque, Destino, RegistrarMovimientoCajas
FROM {p}EmbarquesBorrador
WHERE EstacionId = @EstacionId
ORDER BY FechaActualizacion DESC, BorradorId DESC;", new { EstacionId = estacionId });
        if (borrador == null)
            return null;

        // One row per origin (or one with null origin columns for a line without origins); the
        // line's id groups the rows back into lines.
        var lineas = new Dictionary<int, EmbarqueBorradorDetalleDto>();
        await cn.QueryAsync<FilaDetalle, EmbarqueBorradorDetalleDto, EmbarqueBorradorOrigenDto?, int>($@"SELECT
    d.BorradorDetalleId AS DetalleId,
    d.CajaId, d.PesoKg, d.Cajas, d.TaraKg, d.PesoBrutoKg, d.TarimaKg, d.FolioLote AS LoteEnvio, d.LotesOrigenTexto, d.Pallet,
    o.FolioLoteOrigen AS FolioLote, o.PesoKg
FROM {p}EmbarquesBorradorDetalle d
LEFT JOIN {p}EmbarquesBorradorDetalleOrigen o ON o.BorradorDetalleId = d.BorradorDetalleId
WHERE d.BorradorId = @BorradorId
ORDER BY d.BorradorDetalleId, o.EmbarqueBorradorDetalleOrigenId;",
            (fila, detalle, origen) =>
            {
                if (!lineas.TryGetValue(fila.DetalleId, out var linea))
                {
                    lineas.Add(fila.DetalleId, linea = detalle);
                    borrador.Detalles.Add(linea);
                }
                if (origen != null)
                    linea.Origenes.Add(origen);
                return 0;
            },
            new { borrador.BorradorId }, splitOn: "CajaId,FolioLote");
        return borrador;
    }

    /// <summary>
    /// Removes the station's drafts with that folio, or all of the station's drafts when the folio
    /// is null, origins and lines first.
    /// </summary>
    public static Task BorrarBorradorAsync(DbConnection cn, DbTransaction tx, string p, int estacionId, string? folioEmbarque)
    {
        var borradores = $"SELECT BorradorId FROM {p}EmbarquesBorrador WHERE EstacionId = @EstacionId AND (@FolioEmbarque IS NULL OR FolioEmbarque = @FolioEmbarque)";
        return cn.ExecuteAsync($@"DELETE FROM {p}EmbarquesBorradorDetalleOrigen
WHERE BorradorDetalleId IN (SELECT BorradorDetalleId FROM {p}EmbarquesBorradorDetalle WHERE BorradorId IN ({borradores}));
DELETE FROM {p}EmbarquesBorradorDetalle WHERE BorradorId IN ({borradores});
DELETE FROM {p}EmbarquesBorrador WHERE BorradorId IN ({borradores});",
            new { EstacionId = estacionId, FolioEmbarque = folioEmbarque?.Trim() }, tx);
    }

    /// <summary>
    /// Header with its totals (kg, boxes, distinct pallets), lines and origins, then the station's
    /// draft is removed so it is not restored at the next start. Box movements are the caller's.
    /// </summary>
    public static async Task GuardarAsync(DbConnection cn, DbTransaction tx, string p, string identidad,
        string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IReadOnlyList<EmbarqueDetalle> detalles)
    {
        var embarqueId = await cn.ExecuteScalarAsync<int>($@"INSERT INTO {p}Embarques
(FolioEmbarque, Destino, EstacionId, RegistrarMovimientoCajas, KgTotales, CajasTotales, TarimasTotales)
VALUES (@FolioEmbarque, @Destino, @EstacionId, @RegistrarMovimientoCajas, @KgTotales, @CajasTotales, @TarimasTotales);
{identidad}",
            new
            {
                FolioEmbarque = (folioEmbarque ?? "").Trim(),
                Destino = (destino ?? "").Trim(),
                EstacionId = estacionId,
                RegistrarMovimientoCajas = registrarMovimientoCajas,
                KgTotales = detalles.Sum(x => x.PesoKg),
                CajasTotales = detalles.Sum(x => x.Cajas),
                TarimasTotales = detalles.Select(x => (x.Pallet ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            }, tx);
        await InsertarDetallesAsync(cn, tx, p, identidad, "Embarques", "EmbarqueId", "EmbarqueDetalleId", embarqueId, detalles);
        await BorrarBorradorAsync(cn, tx, p, estacionId, null);
    }

    /// <summary>
    /// Boxes summed per box type over all lines; lines without a box type or boxes move nothing.
    /// </summary>
    public static IEnumerable<(int CajaId, int Cantidad)> CajasPorTipo(IEnumerable<EmbarqueDetalle> detalles) =>
        detalles.Where(x => x.CajaId > 0)
            .GroupBy(x => x.CajaId)
            .Select(g => (CajaId: g.Key, Cantidad: g.Sum(x => x.Cajas)))
            .Where(x => x.Cantidad > 0);

    /// <summary>
    /// A customer is stored as "clave - nombre"; any other destination (Deshidratacion, Merma) is
    /// a name with no key. The split is at the first " - ", as in the reports.
    /// </summary>
    public static (string Clave, string Nombre) SepararDestino(string? destino)
    {
        var valor = (destino ?? "").Trim();
        var i = valor.IndexOf(" - ", StringComparison.Ordinal);
        return i > 0 ? (valor[..i], valor[(i + 3)..].Trim()) : ("", valor);
    }

    /// <summary>
    /// Null for an unknown folio. The station's name comes from the shipment's station.
    /// </summary>
    public static async Task<EmbarqueTicketDto?> ObtenerTicketAsync(DbConnection cn, string p, string folioEmbarque)
    {
        var param = new { FolioEmbarque = (folioEmbarque ?? "").Trim() };
        var ticket = await cn.QueryFirstOrDefaultAsync<EmbarqueTicketDto>($@"SELECT
    e.FolioEmbarque AS Lote,
    e.Destino,
    COALESCE(est.Nombre, '') AS Estacion,
    e.TarimasTotales AS Tarimas,
    e.KgTotales AS KgNetos,
    e.CajasTotales AS CajasTotal,
    COALESCE((SELECT SUM(d.TaraKg) FROM {p}EmbarquesDetalle d WHERE d.EmbarqueId = e.EmbarqueId), 0) AS TaraKgTotal
FROM {p}Embarques e
LEFT JOIN {p}Estaciones est ON est.EstacionId = e.EstacionId
WHERE e.FolioEmbarque = @FolioEmbarque;", param);
        if (ticket == null)
            return null;

        ticket.Detalle = (await cn.QueryAsync<EmbarqueTicketDetalleDto>($@"SELECT d.Pallet, d.LotesOrigenTexto, d.PesoKg AS KgNeto, d.Cajas, d.TaraKg
FROM {p}EmbarquesDetalle d
INNER JOIN {p}Embarques e ON e.EmbarqueId = d.EmbarqueId
WHERE e.FolioEmbarque = @FolioEmbarque
ORDER BY d.EmbarqueDetalleId;", param)).ToList();
        return ticket;
    }

    public static Task InsertarSupLogAsync(DbConnection cn, string p, string folioEmbarque, int estacionId, string pallet, decimal pesoNetoKg,
        decimal taraKg, int cajas, int causaId, string usuario, string? lotesOrigenTexto) =>
        cn.ExecuteAsync($@"INSERT INTO {p}SupLogEmbarques (FolioEmbarque, EstacionId, Pallet, PesoNetoKg, TaraKg, Cajas, CausaId, Usuario, LotesOrigenTexto)
VALUES (@FolioEmbarque, @EstacionId, @Pallet, @PesoNetoKg, @TaraKg, @Cajas, @CausaId, @Usuario, @LotesOrigenTexto);",
            new
            {
                FolioEmbarque = (folioEmbarque ?? "").Trim(),
                EstacionId = estacionId,
                Pallet = (pallet ?? "").Trim(),
                PesoNetoKg = pesoNetoKg,
                TaraKg = taraKg,
                Cajas = cajas,
                CausaId = causaId,
                Usuario = (usuario ?? "").Trim(),
                LotesOrigenTexto = lotesOrigenTexto ?? ""
            });

    /// <summary>
    /// Lines of a shipment or a draft (tabla "Embarques" or "EmbarquesBorrador"), each followed by
    /// its origins; an SL origin is kept as a row like any other.
    /// </summary>
    private static async Task InsertarDetallesAsync(DbConnection cn, DbTransaction tx, string p, string identidad,
        string tabla, string columnaPadre, string columnaDetalle, int padreId, IEnumerable<EmbarqueDetalle> detalles)
    {
        foreach (var d in detalles)
        {
            var detalleId = await cn.ExecuteScalarAsync<int>($@"INSERT INTO {p}{tabla}Detalle
({columnaPadre}, FolioLote, LotesOrigenTexto, Pallet, CajaId, PesoKg, Cajas, TaraKg, PesoBrutoKg, TarimaKg)
VALUES (@PadreId, @FolioLote, @LotesOrigenTexto, @Pallet, @CajaId, @PesoKg, @Cajas, @TaraKg, @PesoBrutoKg, @TarimaKg);
{identidad}",
                new
                {
                    PadreId = padreId,
                    FolioLote = (d.LoteEnvio ?? "").Trim(),
                    LotesOrigenTexto = d.LotesOrigenTexto ?? "",
                    Pallet = (d.Pallet ?? "").Trim(),
                    d.CajaId,
                    d.PesoKg,
                    d.Cajas,
                    d.TaraKg,
                    d.PesoBrutoKg,
                    d.TarimaKg
                }, tx);

            foreach (var o in d.Origenes)
                await cn.ExecuteAsync($@"INSERT INTO {p}{tabla}DetalleOrigen ({columnaDetalle}, FolioLoteOrigen, PesoKg)
VALUES (@DetalleId, @FolioLoteOrigen, @PesoKg);", new { DetalleId = detalleId, FolioLoteOrigen = (o.FolioLote ?? "").Trim(), o.PesoKg }, tx);
        }
    }

    /// <summary>
    /// Trimmed, non-empty, without repeats (ignoring case).
    /// </summary>
    private static List<string> NormalizarLotes(IEnumerable<string> lotes) =>
        lotes.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private sealed class FilaDetalle
    {
        public int DetalleId { get; set; }
    }
}
