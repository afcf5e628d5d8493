/*
 * Persists weighing lots in SQLite and keeps a pending draft of each lot per station while it is
 * being weighed. A draft is saved pallet by pallet into the PesajeBorrador tables under a
 * BorradorId, can be read back, and can be removed either one pallet at a time or whole. The final
 * save writes the closed lot, its pallet rows, their box lines and one box-stock movement per box
 * type in a single transaction. Next-folio generation scans both saved lots and drafts. Other
 * methods build a printable ticket, list the active deletion causes and write SupLog rows. Every
 * method opens its own connection from the injected factory, and that factory is the only state
 * the methods share.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Domain.Entities;


namespace SistemaPesaje.Data.Sqlite.Repositories;

public sealed class SqlitePesajeRepository : IPesajeRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqlitePesajeRepository(SqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Finds the highest number already used under the prefix, in both saved lots and drafts, and
    /// returns that number plus one. For example, with prefix "LT" and existing folios "LT00007"
    /// and "LT00012", the maximum is 12 and the result is "LT00013". When nothing matches, the
    /// result is "LT00001".
    /// </summary>
    public async Task<string> ObtenerSiguienteLoteAsync(string prefijo)
    {
        // A null or blank prefix falls back to "LT". The prefix is trimmed so that the Skip below
        // removes exactly the characters that were matched.
        prefijo = string.IsNullOrWhiteSpace(prefijo) ? "LT" : prefijo.Trim();

        using var cn = _factory.Create();

        var lotes = (await cn.QueryAsync<string>(
            "SELECT FolioLote FROM Lotes WHERE FolioLote LIKE @Pattern\n" +
            "UNION ALL\nSELECT FolioLote FROM PesajeBorradorLote WHERE FolioLote LIKE @Pattern;",
            new { Pattern = prefijo + "%" })).ToList();

        var max = 0;

        foreach (var folio in lotes)
        {
            // Drops the prefix, then concatenates every remaining digit, so "LT-3A4" yields "34".
            // A run of digits too large for int fails TryParse and is ignored.
            var n = new string((folio ?? "")
                .Skip(prefijo.Length)
                .Where(char.IsDigit)
                .ToArray());

            if (int.TryParse(n, out var x)) max = Math.Max(max, x);
        }

        // The format 00000 pads to at least five digits, and larger numbers print in full, so
        // 123456 gives "LT123456".
        return $"{prefijo}{(max + 1):00000}";
    }

    /// <summary>
    /// Runs entirely inside one transaction that commits only at the end. An exception anywhere
    /// disposes the transaction uncommitted, so no lot, pallet, box line or movement is left
    /// half-written. The order is: limit check, lot header, then for each pallet its detail row and
    /// box lines, and finally the stock movements.
    /// </summary>
    public async Task GuardarLoteAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId, IEnumerable<PesajeDetalle> detalles)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        // The limit check runs on the same connection and transaction, before any row is inserted.
        await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Lotes", tx);

        // The details are materialized once, so the sum and the loop read the same items and the
        // source is enumerated only once.
        var lista = detalles.ToList();
        // The lot's KgTotales is the sum of each pallet's net PesoKg.
        var kgTotales = lista.Sum(x => x.PesoKg);

        await cn.ExecuteAsync(@"INSERT INTO Lotes (FolioLote, CodigoProveedor, EstacionId, TipoMango, KgTotales, Estatus, FechaRegistro)
VALUES (@FolioLote, @CodigoProveedor, @EstacionId, @TipoMango, @KgTotales, 'Cerrado', CURRENT_TIMESTAMP);",
            new
            {
                FolioLote = (folioLote ?? "").Trim(),
                CodigoProveedor = codigoProveedor,
                EstacionId = estacionId,
                TipoMango = tipoMango ?? "",
                KgTotales = kgTotales
            }, transaction: tx);

        // Maps each box type id to the total boxes received for that type across every pallet of
        // the lot.
        var entradasPorCaja = new Dictionary<int, int>();

        foreach (var d in lista)
        {
            // Only box lines with a positive box id and a positive quantity are kept. Lines with a
            // zero or negative value are neither stored nor counted.
            var cajasDetalle = d.CajasDetalle
                .Where(x => x.CajaId > 0 && x.Cantidad > 0)
                .ToList();

            var cajaPrincipal = cajasDetalle.FirstOrDefault();

            // The pallet's main box type is the first valid box line's id, or else the pallet's
            // own CajaId when that is positive. Otherwise it is 0, which is stored as NULL.
            var cajaIdPrincipal = cajaPrincipal?.CajaId
                ?? (d.CajaId > 0 ? d.CajaId : 0);

            // With box lines {3:10, 5:4}, Cajas becomes 14 and CajaId becomes 3. With no box
            // lines, d.Cajas = 20 and d.CajaId = 3, the values are 20 and 3.
            var cantidadCajasTotal = cajasDetalle.Count > 0
                ? cajasDetalle.Sum(x => x.Cantidad)
                : d.Cajas;

            await cn.ExecuteAsync(@"INSERT INTO PesajeDetalle
(FolioLote, Pallet, PesoKg, Observaciones, EstacionId, Cajas, TaraKg, PesoBrutoKg, TarimaKg, CajaId)
VALUES (@FolioLote, @Pallet, @PesoKg, @Observaciones, @EstacionId, @Cajas, @TaraKg, @PesoBrutoKg, @TarimaKg, @CajaId);",
                new
                {
                    FolioLote = (folioLote ?? "").Trim(),
                    Pallet = d.Pallet,
                    PesoKg = d.PesoKg,
                    Observaciones = d.Observaciones ?? "",
                    EstacionId = estacionId,
                    Cajas = cantidadCajasTotal,
                    TaraKg = d.TaraKg,
                    PesoBrutoKg = d.PesoBrutoKg,
                    TarimaKg = d.TarimaKg,
                    CajaId = cajaIdPrincipal == 0 ? (int?)null : cajaIdPrincipal
                }, transaction: tx);

            // Each kept box line is stored under the trimmed folio and the pallet's name.
            foreach (var c in cajasDetalle)
            {
                await cn.ExecuteAsync(@"INSERT INTO PesajeDetalleCajas (FolioLote, Pallet, CajaId, Cantidad)
VALUES (@FolioLote, @Pallet, @CajaId, @Cantidad);",
                    new
                    {
                        FolioLote = (folioLote ?? "").Trim(),
                        Pallet = d.Pallet,
                        CajaId = c.CajaId,
                        Cantidad = c.Cantidad
                    }, transaction: tx);
            }

            // Received boxes are summed per box type over all pallets, as the SQL Server save
            // does; a pallet without box lines counts its own box type and count.
            if (cajasDetalle.Count == 0 && cajaIdPrincipal > 0 && cantidadCajasTotal > 0)
                entradasPorCaja[cajaIdPrincipal] = entradasPorCaja.GetValueOrDefault(cajaIdPrincipal) + cantidadCajasTotal;
            // Pallet A with {3:10} and pallet B with {3:5, 5:4} accumulate to {3:15, 5:4}.
            foreach (var c in cajasDetalle)
                entradasPorCaja[c.CajaId] = entradasPorCaja.GetValueOrDefault(c.CajaId) + c.Cantidad;
        }

        // One 'EntradaReciba' movement per box type, which the supplier's box stock counts.
        var proveedor = await cn.QuerySingleOrDefaultAsync<Proveedor>("SELECT CodigoProveedor, NombreCompleto FROM Proveedores WHERE CodigoProveedor = @CodigoProveedor;", new { CodigoProveedor = codigoProveedor }, tx);
        // The supplier name is read once, before this loop, and is empty when the supplier is not
        // found. The box row is looked up per type and passed on even when no Cajas row has that
        // id.
        foreach (var entry in entradasPorCaja)
        {
            var caja = await cn.QuerySingleOrDefaultAsync<CajaCatalogo>("SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas WHERE CajaId = @CajaId;", new { CajaId = entry.Key }, tx);
            await SqliteCajaRepository.InsertarMovimientoAsync(cn, tx, folioLote ?? "", codigoProveedor, proveedor?.NombreCompleto ?? "", "", "", caja, "EntradaReciba", entry.Value, estacionId, "Entrada automática por reciba.");
        }

        // Nothing written by this method is visible to other connections before this commit.
        tx.Commit();
    }
    /// <summary>
    /// Adds or replaces one pallet in the station's pending draft for this folio. The newest
    /// pending draft is reused and its header refreshed; if none exists, a new one is created. The
    /// pallet's detail row and box lines are then deleted and reinserted, so saving the same pallet
    /// again overwrites it instead of duplicating it. All of this runs in one transaction.
    /// </summary>
    public async Task GuardarBorradorAsync(
        string folioLote,
        string codigoProveedor,
        string tipoMango,
        int estacionId,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        decimal pesoBrutoKg,
        int cajas,
        decimal tarimaKg,
        int cajaId,
        IEnumerable<PesajeDetalleCaja>? cajasDetalle = null)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();

        var borradorId = await cn.QuerySingleOrDefaultAsync<int?>(
            @"SELECT BorradorId
FROM PesajeBorradorLote
WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId AND Estatus = 'Pendiente'
ORDER BY BorradorId DESC
LIMIT 1;",
            new { FolioLote = folioLote, EstacionId = estacionId },
            transaction: tx);

        if (borradorId == null)
        {
            await cn.ExecuteAsync(
                @"INSERT INTO PesajeBorradorLote
(FolioLote, CodigoProveedor, EstacionId, TipoMango, Estatus, FechaUltimoCambio)
VALUES (@FolioLote, @CodigoProveedor, @EstacionId, @TipoMango, 'Pendiente', CURRENT_TIMESTAMP);",
                new { FolioLote = folioLote, CodigoProveedor = codigoProveedor, EstacionId = estacionId, TipoMango = tipoMango ?? "" },
                transaction: tx);

            // last_insert_rowid is per connection, so it must run on this connection right after
            // the insert to return the new draft's id.
            borradorId = await cn.ExecuteScalarAsync<int>(
                "SELECT last_insert_rowid();",
                transaction: tx);
        }
        else
        {
            await cn.ExecuteAsync(
                @"UPDATE PesajeBorradorLote
SET CodigoProveedor = @CodigoProveedor,
    TipoMango = @TipoMango,
    FechaUltimoCambio = CURRENT_TIMESTAMP
WHERE BorradorId = @BorradorId;",
                new { BorradorId = borradorId.Value, CodigoProveedor = codigoProveedor, TipoMango = tipoMango ?? "" },
                transaction: tx);
        }

        // Deleting before inserting is what makes the save a replace. Without this step, a
        // re-saved pallet would leave two detail rows.
        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalle WHERE BorradorId = @BorradorId AND Pallet = @Pallet;",
            new { BorradorId = borradorId.Value, Pallet = pallet },
            transaction: tx);

        await cn.ExecuteAsync(
            @"INSERT INTO PesajeBorradorDetalle
(BorradorId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg, CajaId)
VALUES (@BorradorId, @Pallet, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg, @CajaId);",
            new
            {
                BorradorId = borradorId.Value,
                Pallet = pallet,
                PesoNetoKg = pesoNetoKg,
                TaraKg = taraKg,
                PesoBrutoKg = pesoBrutoKg,
                Cajas = cajas,
                TarimaKg = tarimaKg,
                CajaId = cajaId <= 0 ? (int?)null : cajaId
            },
            transaction: tx);

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalleCajas WHERE BorradorId = @BorradorId AND Pallet = @Pallet;",
            new { BorradorId = borradorId.Value, Pallet = pallet },
            transaction: tx);

        // A null box list is treated as empty. Box lines use the same positive id and quantity
        // filter as the final save.
        foreach (var c in (cajasDetalle ?? Array.Empty<PesajeDetalleCaja>())
            .Where(x => x.CajaId > 0 && x.Cantidad > 0))
        {
            await cn.ExecuteAsync(
                @"INSERT INTO PesajeBorradorDetalleCajas (BorradorId, Pallet, CajaId, Cantidad)
VALUES (@BorradorId, @Pallet, @CajaId, @Cantidad);",
                new
                {
                    BorradorId = borradorId.Value,
                    Pallet = pallet,
                    CajaId = c.CajaId,
                    Cantidad = c.Cantidad
                },
                transaction: tx);
        }

        tx.Commit();
    }

    /// <summary>
    /// Returns null when the station has no pending draft. Otherwise it returns the most recently
    /// changed one, with ties going to the higher BorradorId. Pallet rows come back ordered by
    /// Pallet, with a NULL CajaId read as 0, and each pallet gets the box lines stored under its
    /// name.
    /// </summary>
    public async Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId)
    {
        using var cn = _factory.Create();

        var cab = await cn.QuerySingleOrDefaultAsync<dynamic>(
            @"SELECT BorradorId, FolioLote, CodigoProveedor, EstacionId, TipoMango
FROM PesajeBorradorLote
WHERE EstacionId = @EstacionId AND Estatus = 'Pendiente'
ORDER BY FechaUltimoCambio DESC, BorradorId DESC
LIMIT 1;",
            new { EstacionId = estacionId });

        if (cab == null) return null;

        // The dynamic row holds whatever types the provider returned, so each column is converted
        // explicitly.
        int borradorId = Convert.ToInt32(cab.BorradorId);

        var dto = new PesajeBorradorDto
        {
            FolioLote = Convert.ToString(cab.FolioLote) ?? "",
            CodigoProveedor = Convert.ToString(cab.CodigoProveedor) ?? "",
            EstacionId = Convert.ToInt32(cab.EstacionId),
            TipoMango = Convert.ToString(cab.TipoMango) ?? ""
        };

        var detalles = (await cn.QueryAsync<PesajeBorradorDetalleDto>(
            @"SELECT Pallet, COALESCE(CajaId, 0) AS CajaId, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
FROM PesajeBorradorDetalle
WHERE BorradorId = @BorradorId
ORDER BY Pallet;",
            new { BorradorId = borradorId })).ToList();

        // The box lines are grouped by pallet name, ignoring case, with a null name grouped as "".
        // This lets each detail row find its lines without another query.
        var cajas = (await cn.QueryAsync<PesajeBorradorCajaRow>(
            @"SELECT Pallet, CajaId, Cantidad
FROM PesajeBorradorDetalleCajas
WHERE BorradorId = @BorradorId AND Cantidad > 0;",
            new { BorradorId = borradorId }))
            .ToLookup(x => x.Pallet ?? "", StringComparer.OrdinalIgnoreCase);

        foreach (var d in detalles)
        {
            // A lookup yields an empty sequence for a key it lacks, so a pallet without box lines
            // simply gets none.
            foreach (var c in cajas[d.Pallet])
            {
                d.CajasDetalle.Add(new PesajeBorradorCajaDto
                {
                    CajaId = c.CajaId,
                    Cantidad = c.Cantidad
                });
            }

            dto.Detalles.Add(d);
        }

        return dto;
    }

    /// <summary>
    /// Row shape that Dapper maps the draft box-line query into before the lines are copied into
    /// DTOs.
    /// </summary>
    private sealed class PesajeBorradorCajaRow
    {
        public string Pallet { get; set; } = "";
        public int CajaId { get; set; }
        public int Cantidad { get; set; }
    }

    public async Task BorrarBorradorAsync(string folioLote, int estacionId)
    {
        using var cn = _factory.Create();

        var ids = (await cn.QueryAsync<int>(
            @"SELECT BorradorId FROM PesajeBorradorLote WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId;",
            new { FolioLote = folioLote, EstacionId = estacionId }))
            .ToList();

        // With no matching drafts, no DELETE is issued.
        if (ids.Count == 0) return;

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalleCajas WHERE BorradorId IN @Ids;",
            new { Ids = ids });

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalle WHERE BorradorId IN @Ids;",
            new { Ids = ids });

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorLote WHERE BorradorId IN @Ids;",
            new { Ids = ids });
    }

    /// <summary>
    /// Removes one pallet from a draft: it looks up a draft id for the folio and station, does
    /// nothing when none exists, and otherwise deletes that pallet's box lines before its detail
    /// row.
    /// </summary>
    public async Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string pallet)
    {
        using var cn = _factory.Create();

        var borradorId = await cn.QuerySingleOrDefaultAsync<int?>(
            @"SELECT BorradorId FROM PesajeBorradorLote WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId LIMIT 1;",
            new { FolioLote = folioLote, EstacionId = estacionId });

        if (borradorId == null) return;

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalleCajas WHERE BorradorId = @BorradorId AND Pallet = @Pallet;",
            new { BorradorId = borradorId.Value, Pallet = pallet });

        await cn.ExecuteAsync(
            "DELETE FROM PesajeBorradorDetalle WHERE BorradorId = @BorradorId AND Pallet = @Pallet;",
            new { BorradorId = borradorId.Value, Pallet = pallet });
    }

    /// <summary>
    /// Returns null when the lot does not exist. The station name is empty when no station matches,
    /// because of the LEFT JOIN and COALESCE. Totals are summed from the pallet rows: pallets of
    /// 500 and 480 kg give KgNetos 980 and Tarimas 2.
    /// </summary>
    public async Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote)
    {
        using var cn = _factory.Create();

        var lote = await cn.QuerySingleOrDefaultAsync<dynamic>(
            @"SELECT l.FolioLote, l.CodigoProveedor, COALESCE(e.Nombre, '') AS EstacionNombre, l.KgTotales
FROM Lotes l
LEFT JOIN Estaciones e ON e.EstacionId = l.EstacionId
WHERE l.FolioLote = @FolioLote;",
            new { FolioLote = folioLote });

        if (lote == null) return null;

        var detalle = (await cn.QueryAsync<dynamic>(
            @"SELECT Pallet, PesoKg, Cajas, TaraKg
FROM PesajeDetalle
WHERE FolioLote = @FolioLote
ORDER BY Pallet;",
            new { FolioLote = folioLote })).ToList();

        var dto = new PesajeTicketDto
        {
            Lote = Convert.ToString(lote.FolioLote) ?? "",
            ProveedorCodigo = Convert.ToString(lote.CodigoProveedor) ?? "",
            Estacion = Convert.ToString(lote.EstacionNombre) ?? ""
        };

        dto.KgNetos = detalle.Sum(x => (decimal)Convert.ToDecimal(x.PesoKg));
        dto.TaraKgTotal = detalle.Sum(x => (decimal)Convert.ToDecimal(x.TaraKg));
        dto.CajasTotal = detalle.Sum(x => Convert.ToInt32(x.Cajas));
        dto.Tarimas = detalle.Count;

        dto.Detalle = detalle.Select(x => new PesajeTicketDetalleDto
        {
            Pallet = Convert.ToString(x.Pallet) ?? "",
            KgNeto = Convert.ToDecimal(x.PesoKg),
            Cajas = Convert.ToInt32(x.Cajas),
            TaraKg = Convert.ToDecimal(x.TaraKg)
        }).ToList();

        return dto;
    }

    /// <summary>
    /// Returns only active causes, ordered by Orden and then by Nombre.
    /// </summary>
    public async Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync()
    {
        using var cn = _factory.Create();
        var rows = await cn.QueryAsync<CausaBorradoDto>(
            "SELECT CausaId, Nombre FROM CausasBorrado WHERE Activa = 1 ORDER BY Orden, Nombre;");
        return rows.ToList();
    }

    /// <summary>
    /// Writes one SupLog row per call with the given pallet figures, cause and user. It runs as a
    /// single statement with no transaction.
    /// </summary>
    public async Task InsertarSupLogAsync(string folioLote, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync(
            @"INSERT INTO SupLog (FolioLote, EstacionId, Pallet, PesoNetoKg, TaraKg, Cajas, CausaId, Usuario)
VALUES (@FolioLote, @EstacionId, @Pallet, @PesoNetoKg, @TaraKg, @Cajas, @CausaId, @Usuario);",
            new
            {
                FolioLote = folioLote,
                EstacionId = estacionId,
                Pallet = pallet,
                PesoNetoKg = pesoNetoKg,
                TaraKg = taraKg,
                Cajas = cajas,
                CausaId = causaId,
                Usuario = usuario
            });
    }
}
