/*
 * Stores and reads outbound weighings ("salidas") in SQL Server through Dapper. Draft pallets are
 * saved per lot, station and exit type by stored procedures, then read back, deleted one by one or
 * all at once, or turned into definitive records. Plain SQL covers deletion causes, the deletion
 * audit log, lot totals, the next pallet number, tickets and the list of pending drafts. Each
 * public method creates its own connection from the factory and disposes it at the end. Only
 * GuardarBorradorAsync uses a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;

namespace SistemaPesaje.Data.Repositories;

public sealed class SalidasRepository : ISalidasRepository
{
    /// <summary>
    /// Only connections come from this factory. No connection is kept between calls.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public SalidasRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Upserts the draft lot header first, because the detail procedure needs the BorradorId that
    /// the header upsert returns. Both calls share one transaction, so a failure while saving the
    /// pallet also undoes the header upsert.
    /// </summary>
    public async Task GuardarBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        decimal pesoBrutoKg,
        int cajas,
        decimal tarimaKg)
    {
        using var cn = _factory.Create();

        // The connection is opened explicitly because BeginTransaction needs an open connection.
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();

        try
        {
            var p = new DynamicParameters();
            p.Add("@FolioLote", folioLote);
            p.Add("@EstacionId", estacionId);
            p.Add("@TipoSalida", tipoSalida);
            // The procedure fills this output parameter, and it can be read only after
            // ExecuteAsync has finished.
            p.Add("@BorradorId", dbType: DbType.Int32, direction: ParameterDirection.Output);

            await cn.ExecuteAsync(
                "dbo.sp_SalidasBorrador_UpsertLote",
                p,
                transaction: tx,
                commandType: CommandType.StoredProcedure);

            int borradorId = p.Get<int>("@BorradorId");

            await cn.ExecuteAsync(
                "dbo.sp_SalidasBorrador_UpsertDetalle",
                new
                {
                    BorradorId = borradorId,
                    Pallet = pallet,
                    PesoNetoKg = pesoNetoKg,
                    TaraKg = taraKg,
                    PesoBrutoKg = pesoBrutoKg,
                    Cajas = cajas,
                    TarimaKg = tarimaKg
                },
                transaction: tx,
                commandType: CommandType.StoredProcedure);

            tx.Commit();
        }
        catch
        {
            // Rolls back whatever either procedure wrote, then rethrows with a bare throw so the
            // caller sees the original exception and stack trace.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The procedure returns two result sets, the header and then the detail rows, and they must be
    /// read in that order. The result is null when no draft matches. Otherwise it is the header's
    /// BorradorId and the detail rows as dynamic objects.
    /// </summary>
    public async Task<(int BorradorId, List<dynamic> Detalle)?> ObtenerUltimoBorradorAsync(
     string folioLote,
     int estacionId,
     byte tipoSalida)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();

        using var multi = await cn.QueryMultipleAsync(
            "dbo.sp_SalidasBorrador_UltimoPorLoteTipo",
            new { FolioLote = folioLote, EstacionId = estacionId, TipoSalida = tipoSalida },
            commandType: CommandType.StoredProcedure);

        // 1) Header
        var header = await multi.ReadSingleOrDefaultAsync<dynamic>();
        // ReadSingleOrDefaultAsync gives null for an empty header set, which means there is no
        // draft, and it throws if more than one header row comes back.
        if (header == null)
            return null;

        int borradorId = (int)header.BorradorId;

        // 2) Detalle
        var detalle = (await multi.ReadAsync<dynamic>()).ToList();

        return (borradorId, detalle);
    }

    /// <summary>
    /// There is no OpenAsync here: Dapper opens a closed connection for the command and closes it
    /// afterwards.
    /// </summary>
    public async Task BorrarBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();

        await cn.ExecuteAsync(
            "dbo.sp_SalidasBorrador_Borrar",
            new { FolioLote = folioLote, EstacionId = estacionId, TipoSalida = tipoSalida },
            commandType: CommandType.StoredProcedure);
    }

    public async Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, byte tipoSalida, string pallet)
    {
        using var cn = _factory.Create();

        await cn.ExecuteAsync(
            "dbo.sp_SalidasBorrador_BorrarDetalle",
            new { FolioLote = folioLote, EstacionId = estacionId, TipoSalida = tipoSalida, Pallet = pallet },
            commandType: CommandType.StoredProcedure);
    }

    /// <summary>
    /// The whole move from draft to definitive lot happens inside the stored procedure. This method
    /// only passes the lot key.
    /// </summary>
    public async Task GuardarDefinitivoDesdeBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();

        await cn.ExecuteAsync(
            "dbo.sp_Salidas_GuardarLote",
            new { FolioLote = folioLote, EstacionId = estacionId, TipoSalida = tipoSalida },
            commandType: CommandType.StoredProcedure);
    }

    public async Task<List<CausaBorradoDto>>
     ObtenerCausasBorradoAsync()
    {
        using var cn = _factory.Create();
        // The schema check runs on every call, before the SELECT, so the query works even on a
        // database that has no CausasBorrado table yet.
        await EnsureCausasBorradoSchemaAsync(cn);

        const string sql = @"SELECT CausaId, Nombre
              FROM dbo.CausasBorrado
              WHERE Activa = 1
              ORDER BY Orden, Nombre;";

        // Returns only active causes, sorted by Orden and then by Nombre.
        var rows = await cn.QueryAsync<CausaBorradoDto>(sql);
        return rows.ToList();
    }

    /// <summary>
    /// Writes one audit row for a deleted pallet, storing exactly the cause and user it is given.
    /// </summary>
    public async Task InsertarSupLogAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        int cajas,
        int causaId,
        string usuario)
    {
        using var cn = _factory.Create();

        const string sql = @"INSERT INTO dbo.SupLogSalidas (FolioLote, EstacionId, TipoSalida, Pallet, PesoNetoKg, TaraKg, Cajas, CausaId, Usuario)
              VALUES (@FolioLote, @EstacionId, @TipoSalida, @Pallet, @PesoNetoKg, @TaraKg, @Cajas, @CausaId, @Usuario);";

        await cn.ExecuteAsync(sql, new
        {
            FolioLote = folioLote,
            EstacionId = estacionId,
            TipoSalida = tipoSalida,
            Pallet = pallet,
            PesoNetoKg = pesoNetoKg,
            TaraKg = taraKg,
            Cajas = cajas,
            CausaId = causaId,
            Usuario = usuario
        });
    }

    public async Task<decimal> ObtenerTotalSalidaAsync(string folioLote, byte tipoSalida)
    {
        using var cn = _factory.Create();

        // Without ISNULL, a lot with no rows would give a NULL sum. With it, the result is 0. This
        // total is not filtered by station.
        const string sql = @"SELECT ISNULL(SUM(PesoKg),0)
              FROM dbo.SalidasDetalle
              WHERE FolioLote=@FolioLote AND TipoSalida=@TipoSalida;";

        return await cn.ExecuteScalarAsync<decimal>(sql, new
        {
            FolioLote = folioLote,
            TipoSalida = tipoSalida
        });
    }

    /// <summary>
    /// Definitive pallets of the lot from every station are combined with this station's draft
    /// pallets, and the result is one above the highest number found. Example: rows "P3", "p7", "
    /// 10 " and "X2" give 3, 7 and 10. "X2" does not parse and is skipped, so the result is "P11".
    /// No rows gives "P1".
    /// </summary>
    public async Task<string> ObtenerSiguientePalletAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();

        const string sql = @"
SELECT Pallet
FROM dbo.SalidasDetalle
WHERE FolioLote = @FolioLote
  AND TipoSalida = @TipoSalida

UNION ALL

SELECT bd.Pallet
FROM dbo.SalidasBorradorDetalle bd
INNER JOIN dbo.SalidasBorradorLotes bl
    ON bl.BorradorId = bd.BorradorId
WHERE bl.FolioLote = @FolioLote
  AND bl.EstacionId = @EstacionId
  AND bl.TipoSalida = @TipoSalida;";

        var rows = await cn.QueryAsync<string>(sql, new
        {
            FolioLote = folioLote,
            EstacionId = estacionId,
            TipoSalida = tipoSalida
        });

        int max = 0;
        foreach (var row in rows)
        {
            // Null or blank pallet values are ignored instead of breaking the parse.
            if (string.IsNullOrWhiteSpace(row))
                continue;

            // Trims first, then removes a single leading P in either case, so "p7" and "P7" both
            // count as 7.
            var text = row.Trim();
            if (text.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                text = text[1..];

            if (int.TryParse(text, out int n) && n > max)
                max = n;
        }

        return "P" + (max + 1).ToString();
    }

    public async Task<SalidasTicketDto?> ObtenerTicketAsync(
        string folioLote,
        byte tipoSalida)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();

        // The first result set is the ticket header and the second is its pallet lines. A missing
        // header gives null.
        using var multi = await cn.QueryMultipleAsync(
            "dbo.sp_Salidas_Ticket_Obtener",
            new { FolioLote = folioLote, TipoSalida = tipoSalida },
            commandType: CommandType.StoredProcedure);

        var cab = await multi.ReadSingleOrDefaultAsync<dynamic>();
        if (cab == null) return null;

        var detalleRows = (await multi.ReadAsync<dynamic>()).ToList();

        // A null EstacionNombre becomes an empty string, while the other header fields are cast
        // directly. Tarimas is the number of detail rows, so a ticket with three pallets shows 3.
        var dto = new SalidasTicketDto
        {
            Lote = (string)cab.FolioLote,
            ProveedorCodigo = (string)cab.CodigoProveedor,
            Estacion = (string)(cab.EstacionNombre ?? ""),
            TipoSalida = (byte)cab.TipoSalida,
            KgSalida = (decimal)cab.KgSalida,
            TaraKgTotal = (decimal)cab.TaraKgTotal,
            CajasTotal = (int)cab.CajasTotal,
            Tarimas = detalleRows.Count,
            Detalle = detalleRows.Select(x => new SalidasTicketDetalleDto
            {
                Pallet = (string)x.Pallet,
                KgNeto = (decimal)x.PesoKg,
                Cajas = (int)x.Cajas,
                TaraKg = (decimal)x.TaraKg
            }).ToList()
        };

        return dto;
    }

    /// <summary>
    /// Newest BorradorId comes first in the result.
    /// </summary>
    public async Task<List<SalidasBorradorPendienteDto>> ObtenerBorradoresPendientesAsync(int estacionId)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();

        // Regla: 1 fila por (FolioLote, TipoSalida) tomando el más reciente (Fecha, BorradorId) como el último
        const string sql = @"
        SELECT x.FolioLote, x.TipoSalida, x.BorradorId
        FROM
        (
            SELECT DISTINCT FolioLote, TipoSalida
            FROM dbo.SalidasBorradorLotes
            WHERE EstacionId = @EstacionId
        ) s
        OUTER APPLY
        (
            SELECT TOP 1 BorradorId, FolioLote, TipoSalida
            FROM dbo.SalidasBorradorLotes
            WHERE EstacionId = @EstacionId
              AND FolioLote = s.FolioLote
              AND TipoSalida = s.TipoSalida
            ORDER BY Fecha DESC, BorradorId DESC
        ) x
        WHERE x.BorradorId IS NOT NULL
        ORDER BY x.BorradorId DESC;
    ";

        // Columns map to DTO properties by name.
        var rows = await cn.QueryAsync<SalidasBorradorPendienteDto>(sql, new { EstacionId = estacionId });
        return rows.ToList();
    }

    /// <summary>
    /// Safe to run repeatedly. It creates the table if it is missing, then adds Orden, Activa or
    /// FechaRegistro if an older table lacks them. Their defaults fill existing rows. The
    /// constraint names end in SalAlt so they do not clash with the names used when the table is
    /// created.
    /// </summary>
    private static Task EnsureCausasBorradoSchemaAsync(System.Data.IDbConnection cn)
    {
        const string sql = @"IF OBJECT_ID('dbo.CausasBorrado', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CausasBorrado
    (
        CausaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(150) NOT NULL,
        Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden_Sal DEFAULT (0),
        Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa_Sal DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro_Sal DEFAULT (SYSDATETIME())
    );
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Orden') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden_SalAlt DEFAULT (0);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Activa') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa_SalAlt DEFAULT (1);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'FechaRegistro') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro_SalAlt DEFAULT (SYSDATETIME());
END;";

        // Returns the task without awaiting it. The caller awaits it before running its query on
        // the same connection.
        return cn.ExecuteAsync(sql);
    }
}
