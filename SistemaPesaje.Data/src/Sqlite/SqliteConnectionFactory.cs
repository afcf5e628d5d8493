/*
 * Creates SQLite connections from one stored connection string and uses them to build a demo
 * database whose tables record per-pallet weights, tares, boxes, lots, exits, shipments, drafts
 * and deletion logs. InitializeAsync opens a single connection, runs one batch of CREATE TABLE IF
 * NOT EXISTS statements, then passes that still-open connection to SeedAsync for a few demo rows.
 * Schema creation must come before seeding, since the inserts target those tables. Both batches
 * can run again on an existing database without duplicating tables or seeded rows.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace SistemaPesaje.Data.Sqlite;

/// <summary>
/// Holds one connection string and returns a new SqliteConnection on each Create call; the factory
/// neither opens nor tracks these connections, so opening and disposal belong to the caller, as
/// InitializeAsync does with its using declaration.
/// </summary>
public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string connectionString)
    {
        _connectionString = connectionString;
    }

    public SqliteConnection Create()
    {
        return new SqliteConnection(_connectionString);
    }
}

/// <summary>
/// Builds the demo schema and seed rows through a connection from the factory; it keeps no other
/// state, so one instance can run InitializeAsync repeatedly against the same database.
/// </summary>
public sealed class SqliteDemoDatabaseInitializer
{
    private readonly SqliteConnectionFactory _factory;

    public SqliteDemoDatabaseInitializer(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Can be called on each start-up: against an existing database it creates only missing tables
    /// and inserts only the seed rows whose guards still pass.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The using declaration keeps this connection alive until InitializeAsync returns, so it
        // is disposed only after SeedAsync has finished with it.
        using var cn = _factory.Create();
        // Opening explicitly keeps one connection open across both Dapper batches; Dapper would
        // otherwise open and close a closed connection around each call.
        await cn.OpenAsync();

        // One command text holds every CREATE statement, run in order. No transaction wraps them,
        // so a failure partway leaves earlier tables in place, and a rerun skips those through IF
        // NOT EXISTS. That clause also leaves an existing table with different columns as it is,
        // so columns added here never reach an older database file. No column declares REFERENCES,
        // so links such as FolioLote, BorradorId, EmbarqueDetalleId or CajaId are matched only by
        // value. Dates are TEXT filled by CURRENT_TIMESTAMP, which SQLite writes in UTC as
        // YYYY-MM-DD HH:MM:SS, and flags such as Activa are INTEGER defaulting to 1.
        await cn.ExecuteAsync(@"
CREATE TABLE IF NOT EXISTS Estaciones (
    EstacionId INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo TEXT NOT NULL UNIQUE,
    Nombre TEXT NOT NULL,
    Ubicacion TEXT NULL
);

CREATE TABLE IF NOT EXISTS Proveedores (
    CodigoProveedor TEXT PRIMARY KEY,
    NombreCompleto TEXT NOT NULL,
    NombreHuerto TEXT NOT NULL DEFAULT '',
    Domicilio TEXT NOT NULL DEFAULT '',
    RFC TEXT NOT NULL DEFAULT '',
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Taras (
    TaraId INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoTara TEXT NOT NULL,
    Nombre TEXT NOT NULL,
    PesoKg REAL NOT NULL,
    Activa INTEGER NOT NULL DEFAULT 1,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Cajas (
    CajaId INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL,
    TamanoKg REAL NOT NULL,
    PesoKg REAL NOT NULL,
    CategoriaCaja TEXT NOT NULL DEFAULT 'Propia',
    Activa INTEGER NOT NULL DEFAULT 1,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Clientes (
    ClienteId INTEGER PRIMARY KEY AUTOINCREMENT,
    ClaveCliente TEXT NOT NULL UNIQUE,
    NombreCliente TEXT NOT NULL,
    Activa INTEGER NOT NULL DEFAULT 1,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS TiposMango (
    TipoMangoId INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL UNIQUE,
    Activa INTEGER NOT NULL DEFAULT 1,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Lotes (
    FolioLote TEXT PRIMARY KEY,
    CodigoProveedor TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    TipoMango TEXT NOT NULL DEFAULT '',
    KgTotales REAL NOT NULL DEFAULT 0,
    Estatus TEXT NOT NULL DEFAULT 'Cerrado',
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS PesajeDetalle (
    PesajeDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    Pallet TEXT NOT NULL,
    PesoKg REAL NOT NULL,
    Observaciones TEXT NOT NULL DEFAULT '',
    EstacionId INTEGER NOT NULL,
    Cajas INTEGER NOT NULL DEFAULT 0,
    TaraKg REAL NOT NULL DEFAULT 0,
    PesoBrutoKg REAL NOT NULL DEFAULT 0,
    TarimaKg REAL NOT NULL DEFAULT 0,
    CajaId INTEGER NULL
);

CREATE TABLE IF NOT EXISTS PesajeDetalleCajas (
    PesajeDetalleCajaId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    Pallet TEXT NOT NULL,
    CajaId INTEGER NOT NULL,
    Cantidad INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS PesajeBorradorLote (
    BorradorId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    CodigoProveedor TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    TipoMango TEXT NOT NULL DEFAULT '',
    Estatus TEXT NOT NULL DEFAULT 'Pendiente',
    FechaUltimoCambio TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS PesajeBorradorDetalle (
    BorradorDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    BorradorId INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoNetoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    PesoBrutoKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    TarimaKg REAL NOT NULL,
    CajaId INTEGER NULL
);

CREATE TABLE IF NOT EXISTS PesajeBorradorDetalleCajas (
    BorradorDetalleCajaId INTEGER PRIMARY KEY AUTOINCREMENT,
    BorradorId INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    CajaId INTEGER NOT NULL,
    Cantidad INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS CausasBorrado (
    CausaId INTEGER PRIMARY KEY AUTOINCREMENT,
    Nombre TEXT NOT NULL,
    Activa INTEGER NOT NULL DEFAULT 1,
    Orden INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS SupLog (
    SupLogId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoNetoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    CausaId INTEGER NOT NULL,
    Usuario TEXT NOT NULL,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS SalidasBorradorLotes (
    BorradorId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    TipoSalida INTEGER NOT NULL,
    Fecha TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS SalidasBorradorDetalle (
    BorradorDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    BorradorId INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoNetoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    PesoBrutoKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    TarimaKg REAL NOT NULL
);

CREATE TABLE IF NOT EXISTS SalidasDetalle (
    SalidaDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    TipoSalida INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    PesoBrutoKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    TarimaKg REAL NOT NULL,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS SupLogSalidas (
    SupLogSalidaId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioLote TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    TipoSalida INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoNetoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    CausaId INTEGER NOT NULL,
    Usuario TEXT NOT NULL,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Embarques (
    EmbarqueId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioEmbarque TEXT NOT NULL UNIQUE,
    Destino TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    RegistrarMovimientoCajas INTEGER NOT NULL DEFAULT 1,
    KgTotales REAL NOT NULL DEFAULT 0,
    CajasTotales INTEGER NOT NULL DEFAULT 0,
    TarimasTotales INTEGER NOT NULL DEFAULT 0,
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS EmbarquesDetalle (
    EmbarqueDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    EmbarqueId INTEGER NOT NULL,
    FolioLote TEXT NOT NULL,
    Pallet TEXT NOT NULL,
    CajaId INTEGER NOT NULL DEFAULT 0,
    PesoKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    TaraKg REAL NOT NULL,
    PesoBrutoKg REAL NOT NULL,
    TarimaKg REAL NOT NULL,
    LotesOrigenTexto TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS EmbarquesDetalleOrigen (
    EmbarqueDetalleOrigenId INTEGER PRIMARY KEY AUTOINCREMENT,
    EmbarqueDetalleId INTEGER NOT NULL,
    FolioLoteOrigen TEXT NOT NULL,
    PesoKg REAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS EmbarquesBorrador (
    BorradorId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioEmbarque TEXT NOT NULL,
    Destino TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    RegistrarMovimientoCajas INTEGER NOT NULL DEFAULT 1,
    FechaActualizacion TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS EmbarquesBorradorDetalle (
    BorradorDetalleId INTEGER PRIMARY KEY AUTOINCREMENT,
    BorradorId INTEGER NOT NULL,
    FolioLote TEXT NOT NULL,
    LotesOrigenTexto TEXT NOT NULL DEFAULT '',
    Pallet TEXT NOT NULL,
    CajaId INTEGER NOT NULL DEFAULT 0,
    PesoKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    TaraKg REAL NOT NULL,
    PesoBrutoKg REAL NOT NULL,
    TarimaKg REAL NOT NULL
);

CREATE TABLE IF NOT EXISTS EmbarquesBorradorDetalleOrigen (
    EmbarqueBorradorDetalleOrigenId INTEGER PRIMARY KEY AUTOINCREMENT,
    BorradorDetalleId INTEGER NOT NULL,
    FolioLoteOrigen TEXT NOT NULL,
    PesoKg REAL NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS SupLogEmbarques (
    SupLogEmbarqueId INTEGER PRIMARY KEY AUTOINCREMENT,
    FolioEmbarque TEXT NOT NULL,
    EstacionId INTEGER NOT NULL,
    Pallet TEXT NOT NULL,
    PesoNetoKg REAL NOT NULL,
    TaraKg REAL NOT NULL,
    Cajas INTEGER NOT NULL,
    CausaId INTEGER NOT NULL,
    Usuario TEXT NOT NULL,
    LotesOrigenTexto TEXT NOT NULL DEFAULT '',
    FechaRegistro TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS CajaMovimientos (
    MovimientoId INTEGER PRIMARY KEY AUTOINCREMENT,
    FechaMovimiento TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CodigoProveedor TEXT NOT NULL DEFAULT '',
    NombreProveedor TEXT NOT NULL DEFAULT '',
    ClaveCliente TEXT NOT NULL DEFAULT '',
    NombreCliente TEXT NOT NULL DEFAULT '',
    CajaId INTEGER NOT NULL,
    CajaNombre TEXT NOT NULL DEFAULT '',
    CajaTamanoKg REAL NOT NULL DEFAULT 0,
    CategoriaCaja TEXT NOT NULL DEFAULT '',
    TipoMovimiento TEXT NOT NULL,
    Cantidad INTEGER NOT NULL,
    FolioLote TEXT NOT NULL DEFAULT '',
    EstacionId INTEGER NOT NULL,
    Observaciones TEXT NOT NULL DEFAULT ''
);");

        // Seeding runs only after the whole schema batch succeeds; if that batch throws, this line
        // is never reached.
        await SeedAsync(cn);
    }

    /// <summary>
    /// Each INSERT ... SELECT carries its own NOT EXISTS guard, so it adds at most one row and
    /// nothing on a rerun. The guards differ: the station checks Codigo 'DEMO', each mango type
    /// checks its own name, the tare checks for any row with TipoTara 'Tarima', while boxes,
    /// clients and deletion causes are inserted only when their table is empty. For example, if a
    /// user has already added one box, 'Caja demo' is never created.
    /// </summary>
    private static async Task SeedAsync(SqliteConnection cn)
    {
        // Columns left out take their declared defaults, so seeded tares, boxes, clients and mango
        // types get Activa 1 and the current timestamp. For the station and mango types the guard
        // also avoids a UNIQUE constraint error that would stop the remaining statements of this
        // batch.
        await cn.ExecuteAsync(@"
INSERT INTO Estaciones (Codigo, Nombre, Ubicacion)
SELECT 'DEMO', 'Estacion Demo', 'Demo'
WHERE NOT EXISTS (SELECT 1 FROM Estaciones WHERE Codigo = 'DEMO');

INSERT INTO TiposMango (Nombre)
SELECT 'Ataulfo'
WHERE NOT EXISTS (SELECT 1 FROM TiposMango WHERE Nombre = 'Ataulfo');

INSERT INTO TiposMango (Nombre)
SELECT 'Tommy'
WHERE NOT EXISTS (SELECT 1 FROM TiposMango WHERE Nombre = 'Tommy');

INSERT INTO Taras (TipoTara, Nombre, PesoKg)
SELECT 'Tarima', 'Tarima demo', 13.50
WHERE NOT EXISTS (SELECT 1 FROM Taras WHERE TipoTara = 'Tarima');

INSERT INTO Cajas (Nombre, TamanoKg, PesoKg, CategoriaCaja)
SELECT 'Caja demo', 20, 1.75, 'Propia'
WHERE NOT EXISTS (SELECT 1 FROM Cajas);

INSERT INTO Clientes (ClaveCliente, NombreCliente)
SELECT 'CLI-DEMO', 'Cliente Demo'
WHERE NOT EXISTS (SELECT 1 FROM Clientes);

INSERT INTO CausasBorrado (Nombre, Orden)
SELECT 'Correccion demo', 1
WHERE NOT EXISTS (SELECT 1 FROM CausasBorrado);");
    }
}
