/*
    SistemaPesaje: base schema and stored procedures for a licensed (SQL Server) install.

    Creates the tables that the SQL Server repositories read and write but do not create
    themselves, and the stored procedures they call. Run it in the target database, e.g.:

        sqlcmd -S <servidor> -d <base> -E -b -i SistemaPesaje.Data/src/Sql/SistemaPesaje.sql

    Safe to run again: tables and indexes are created only when missing and procedures use
    CREATE OR ALTER (SQL Server 2016 SP1 or later). Tables the repositories create through their
    own Ensure... methods (Taras, CajaMovimientos, PesajeDetalleCajas, PesajeBorradorDetalleCajas,
    CajaInventario, CajaInventarioProveedor, CausasBorrado, TiposMango, Clientes) and the shipment
    tables (Embarques...) are left to that code.
*/
SET ANSI_NULLS ON;
SET QUOTED_IDENTIFIER ON;
GO

/* ───────────────────────────── Tablas ───────────────────────────── */

IF OBJECT_ID('dbo.Estaciones', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Estaciones
    (
        EstacionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Codigo NVARCHAR(20) NOT NULL,
        Nombre NVARCHAR(100) NOT NULL,
        Ubicacion NVARCHAR(150) NULL
    );
END;

-- Stations are looked up by code (EstacionRepository.ObtenerPorCodigoAsync reads a single row).
IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_Estaciones_Codigo'
      AND object_id = OBJECT_ID('dbo.Estaciones')
)
BEGIN
    CREATE UNIQUE INDEX UX_Estaciones_Codigo
    ON dbo.Estaciones(Codigo);
END;
GO

IF OBJECT_ID('dbo.Proveedores', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Proveedores
    (
        CodigoProveedor NVARCHAR(30) NOT NULL PRIMARY KEY,
        NombreCompleto NVARCHAR(150) NOT NULL,
        NombreHuerto NVARCHAR(150) NOT NULL CONSTRAINT DF_Proveedores_NombreHuerto DEFAULT (''),
        Domicilio NVARCHAR(200) NOT NULL CONSTRAINT DF_Proveedores_Domicilio DEFAULT (''),
        RFC NVARCHAR(20) NOT NULL CONSTRAINT DF_Proveedores_RFC DEFAULT (''),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Proveedores_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;
GO

-- Estatus and KgTotales stay NULL until RegistrarPesajeAsync closes the lot with its total.
IF OBJECT_ID('dbo.Lotes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Lotes
    (
        FolioLote NVARCHAR(20) NOT NULL PRIMARY KEY,
        CodigoProveedor NVARCHAR(30) NOT NULL,
        EstacionId INT NOT NULL,
        TipoMango NVARCHAR(100) NULL,
        KgTotales DECIMAL(18,3) NULL,
        Estatus NVARCHAR(20) NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Lotes_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;
GO

IF OBJECT_ID('dbo.PesajeDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PesajeDetalle
    (
        PesajeDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoKg DECIMAL(18,3) NOT NULL,
        Observaciones NVARCHAR(200) NOT NULL CONSTRAINT DF_PesajeDetalle_Observaciones DEFAULT (''),
        EstacionId INT NOT NULL,
        Cajas INT NOT NULL CONSTRAINT DF_PesajeDetalle_Cajas DEFAULT (0),
        TaraKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_PesajeDetalle_TaraKg DEFAULT (0),
        PesoBrutoKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_PesajeDetalle_PesoBrutoKg DEFAULT (0),
        TarimaKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_PesajeDetalle_TarimaKg DEFAULT (0),
        CajaId INT NULL
    );
END;

-- RegistrarPesajeAsync turns a duplicate key (2627/2601) into "no estés repitiendo el mismo
-- pallet"; this index is what raises it for a pallet saved twice on the same lot.
IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_PesajeDetalle_LotePallet'
      AND object_id = OBJECT_ID('dbo.PesajeDetalle')
)
BEGIN
    CREATE UNIQUE INDEX UX_PesajeDetalle_LotePallet
    ON dbo.PesajeDetalle(FolioLote, Pallet);
END;
GO

IF OBJECT_ID('dbo.Kardex', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Kardex
    (
        KardexId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FechaMovimiento DATETIME2 NOT NULL CONSTRAINT DF_Kardex_FechaMovimiento DEFAULT (SYSDATETIME()),
        FolioLote NVARCHAR(20) NOT NULL,
        TipoPesada NVARCHAR(20) NOT NULL,
        TipoMovimiento NVARCHAR(20) NOT NULL,
        Kg DECIMAL(18,3) NOT NULL,
        EstacionId INT NOT NULL
    );
END;
GO

IF OBJECT_ID('dbo.PesajeBorradorLote', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PesajeBorradorLote
    (
        BorradorId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        CodigoProveedor NVARCHAR(30) NOT NULL,
        EstacionId INT NOT NULL,
        TipoMango NVARCHAR(100) NULL,
        Estatus NVARCHAR(20) NOT NULL CONSTRAINT DF_PesajeBorradorLote_Estatus DEFAULT ('Pendiente'),
        FechaUltimoCambio DATETIME2 NOT NULL CONSTRAINT DF_PesajeBorradorLote_FechaUltimoCambio DEFAULT (SYSDATETIME())
    );
END;
GO

IF OBJECT_ID('dbo.PesajeBorradorDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PesajeBorradorDetalle
    (
        BorradorDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BorradorId INT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoNetoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        PesoBrutoKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        TarimaKg DECIMAL(18,3) NOT NULL,
        CajaId INT NULL
    );
END;
GO

-- Usuario may be null (IPesajeRepository.InsertarSupLogAsync).
IF OBJECT_ID('dbo.SupLog', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SupLog
    (
        SupLogId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        EstacionId INT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoNetoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        CausaId INT NOT NULL,
        Usuario NVARCHAR(100) NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_SupLog_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;
GO

-- TipoSalida is TINYINT throughout: the repository passes and reads it as byte.
IF OBJECT_ID('dbo.SalidasBorradorLotes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SalidasBorradorLotes
    (
        BorradorId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        EstacionId INT NOT NULL,
        TipoSalida TINYINT NOT NULL,
        Fecha DATETIME2 NOT NULL CONSTRAINT DF_SalidasBorradorLotes_Fecha DEFAULT (SYSDATETIME())
    );
END;
GO

IF OBJECT_ID('dbo.SalidasBorradorDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SalidasBorradorDetalle
    (
        BorradorDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BorradorId INT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoNetoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        PesoBrutoKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        TarimaKg DECIMAL(18,3) NOT NULL
    );
END;
GO

IF OBJECT_ID('dbo.SalidasDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SalidasDetalle
    (
        SalidaDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        EstacionId INT NOT NULL,
        TipoSalida TINYINT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        PesoBrutoKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        TarimaKg DECIMAL(18,3) NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_SalidasDetalle_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;
GO

-- Usuario may be null (ISalidasRepository.InsertarSupLogAsync).
IF OBJECT_ID('dbo.SupLogSalidas', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SupLogSalidas
    (
        SupLogSalidaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        EstacionId INT NOT NULL,
        TipoSalida TINYINT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoNetoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        CausaId INT NOT NULL,
        Usuario NVARCHAR(100) NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_SupLogSalidas_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;
GO

/* ──────────────────────── Borradores de pesaje (reciba) ──────────────────────── */

-- PesajeRepository.SaveDraftDetailsAsync: reuses the station's pending draft for the folio (the
-- most recently changed one) or opens a new one, and hands its id back in @BorradorId. The
-- caller then sets TipoMango itself.
CREATE OR ALTER PROCEDURE dbo.sp_Borrador_UpsertLote
    @FolioLote NVARCHAR(20),
    @CodigoProveedor NVARCHAR(30),
    @EstacionId INT,
    @BorradorId INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @BorradorId = NULL;

    SELECT TOP (1) @BorradorId = BorradorId
    FROM dbo.PesajeBorradorLote
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId
      AND Estatus = 'Pendiente'
    ORDER BY FechaUltimoCambio DESC, BorradorId DESC;

    IF @BorradorId IS NULL
    BEGIN
        INSERT INTO dbo.PesajeBorradorLote (FolioLote, CodigoProveedor, EstacionId, Estatus, FechaUltimoCambio)
        VALUES (@FolioLote, @CodigoProveedor, @EstacionId, 'Pendiente', SYSDATETIME());

        SET @BorradorId = CAST(SCOPE_IDENTITY() AS INT);
    END
    ELSE
    BEGIN
        UPDATE dbo.PesajeBorradorLote
        SET CodigoProveedor = @CodigoProveedor,
            FechaUltimoCambio = SYSDATETIME()
        WHERE BorradorId = @BorradorId;
    END;
END;
GO

-- PesajeRepository.SaveDraftDetailsAsync: one row per pallet of the draft; saving a pallet
-- again replaces its weights. The caller then sets CajaId itself.
CREATE OR ALTER PROCEDURE dbo.sp_Borrador_UpsertDetalle
    @BorradorId INT,
    @Pallet NVARCHAR(20),
    @PesoNetoKg DECIMAL(18,3),
    @TaraKg DECIMAL(18,3),
    @PesoBrutoKg DECIMAL(18,3),
    @Cajas INT,
    @TarimaKg DECIMAL(18,3)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.PesajeBorradorDetalle
    SET PesoNetoKg = @PesoNetoKg,
        TaraKg = @TaraKg,
        PesoBrutoKg = @PesoBrutoKg,
        Cajas = @Cajas,
        TarimaKg = @TarimaKg
    WHERE BorradorId = @BorradorId
      AND Pallet = @Pallet;

    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO dbo.PesajeBorradorDetalle (BorradorId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg)
        VALUES (@BorradorId, @Pallet, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg);
    END;
END;
GO

-- PesajeRepository.GetUltimoBorradorPorEstacionAsync reads two result sets:
--   1) the station's most recently changed pending draft (no row when none is pending);
--   2) its pallets, in the order they were first saved.
CREATE OR ALTER PROCEDURE dbo.sp_Borrador_UltimoPorEstacion
    @EstacionId INT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @BorradorId INT;

    SELECT TOP (1) @BorradorId = BorradorId
    FROM dbo.PesajeBorradorLote
    WHERE EstacionId = @EstacionId
      AND Estatus = 'Pendiente'
    ORDER BY FechaUltimoCambio DESC, BorradorId DESC;

    SELECT BorradorId, FolioLote, CodigoProveedor, TipoMango, EstacionId
    FROM dbo.PesajeBorradorLote
    WHERE BorradorId = @BorradorId;

    SELECT Pallet, CajaId, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
    FROM dbo.PesajeBorradorDetalle
    WHERE BorradorId = @BorradorId
    ORDER BY BorradorDetalleId;
END;
GO

-- PesajeRepository.BorrarBorradorAsync: removes every draft of the folio at the station, pallets
-- first. The caller has already deleted their box rows (PesajeBorradorDetalleCajas).
CREATE OR ALTER PROCEDURE dbo.sp_Borrador_Borrar
    @FolioLote NVARCHAR(20),
    @EstacionId INT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE d
    FROM dbo.PesajeBorradorDetalle d
    INNER JOIN dbo.PesajeBorradorLote l
        ON l.BorradorId = d.BorradorId
    WHERE l.FolioLote = @FolioLote
      AND l.EstacionId = @EstacionId;

    DELETE FROM dbo.PesajeBorradorLote
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId;

    COMMIT TRANSACTION;
END;
GO

-- PesajeRepository.BorrarBorradoresPorPalletAsync: removes one pallet from the folio's drafts at
-- the station; the other pallets and the draft header stay. Box rows are the caller's.
CREATE OR ALTER PROCEDURE dbo.sp_Borrador_BorrarDetalle
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @Pallet NVARCHAR(20)
AS
BEGIN
    SET NOCOUNT ON;

    DELETE d
    FROM dbo.PesajeBorradorDetalle d
    INNER JOIN dbo.PesajeBorradorLote l
        ON l.BorradorId = d.BorradorId
    WHERE l.FolioLote = @FolioLote
      AND l.EstacionId = @EstacionId
      AND d.Pallet = @Pallet;
END;
GO

/* ──────────────────────────── Ticket de reciba ──────────────────────────── */

-- PesajeRepository.GetTicketByLoteAsync reads two result sets:
--   1) the lot header (no row for an unknown folio): FolioLote, CodigoProveedor, EstacionNombre,
--      KgTotales, TaraKgTotal, CajasTotal;
--   2) its pallets: Pallet, PesoKg, Cajas, TaraKg.
-- The caller adds the box summary itself.
CREATE OR ALTER PROCEDURE dbo.sp_Ticket_ObtenerPorLote
    @FolioLote NVARCHAR(20)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        l.FolioLote,
        l.CodigoProveedor,
        COALESCE(e.Nombre, '') AS EstacionNombre,
        COALESCE(l.KgTotales, 0) AS KgTotales,
        COALESCE(d.TaraKgTotal, 0) AS TaraKgTotal,
        COALESCE(d.CajasTotal, 0) AS CajasTotal
    FROM dbo.Lotes l
    LEFT JOIN dbo.Estaciones e
        ON e.EstacionId = l.EstacionId
    OUTER APPLY
    (
        SELECT SUM(pd.TaraKg) AS TaraKgTotal, SUM(pd.Cajas) AS CajasTotal
        FROM dbo.PesajeDetalle pd
        WHERE pd.FolioLote = l.FolioLote
    ) d
    WHERE l.FolioLote = @FolioLote;

    SELECT Pallet, PesoKg, Cajas, TaraKg
    FROM dbo.PesajeDetalle
    WHERE FolioLote = @FolioLote
    ORDER BY PesajeDetalleId;
END;
GO

/* ──────────────────────────── Borradores de salidas ──────────────────────────── */

-- SalidasRepository.GuardarBorradorAsync: reuses the newest draft for folio, station and type or
-- opens a new one, and hands its id back in @BorradorId.
CREATE OR ALTER PROCEDURE dbo.sp_SalidasBorrador_UpsertLote
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @TipoSalida TINYINT,
    @BorradorId INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @BorradorId = NULL;

    SELECT TOP (1) @BorradorId = BorradorId
    FROM dbo.SalidasBorradorLotes
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId
      AND TipoSalida = @TipoSalida
    ORDER BY Fecha DESC, BorradorId DESC;

    IF @BorradorId IS NULL
    BEGIN
        INSERT INTO dbo.SalidasBorradorLotes (FolioLote, EstacionId, TipoSalida, Fecha)
        VALUES (@FolioLote, @EstacionId, @TipoSalida, SYSDATETIME());

        SET @BorradorId = CAST(SCOPE_IDENTITY() AS INT);
    END
    ELSE
    BEGIN
        UPDATE dbo.SalidasBorradorLotes
        SET Fecha = SYSDATETIME()
        WHERE BorradorId = @BorradorId;
    END;
END;
GO

-- SalidasRepository.GuardarBorradorAsync: one row per pallet of the draft; saving a pallet again
-- replaces its weights.
CREATE OR ALTER PROCEDURE dbo.sp_SalidasBorrador_UpsertDetalle
    @BorradorId INT,
    @Pallet NVARCHAR(20),
    @PesoNetoKg DECIMAL(18,3),
    @TaraKg DECIMAL(18,3),
    @PesoBrutoKg DECIMAL(18,3),
    @Cajas INT,
    @TarimaKg DECIMAL(18,3)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.SalidasBorradorDetalle
    SET PesoNetoKg = @PesoNetoKg,
        TaraKg = @TaraKg,
        PesoBrutoKg = @PesoBrutoKg,
        Cajas = @Cajas,
        TarimaKg = @TarimaKg
    WHERE BorradorId = @BorradorId
      AND Pallet = @Pallet;

    IF @@ROWCOUNT = 0
    BEGIN
        INSERT INTO dbo.SalidasBorradorDetalle (BorradorId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg)
        VALUES (@BorradorId, @Pallet, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg);
    END;
END;
GO

-- SalidasRepository.ObtenerUltimoBorradorAsync reads two result sets:
--   1) BorradorId of the newest draft for folio, station and type (no row when there is none);
--   2) its pallets: Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg (cast by the
--      SalidasViewModel to string, decimal and int), in the order they were first saved.
CREATE OR ALTER PROCEDURE dbo.sp_SalidasBorrador_UltimoPorLoteTipo
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @TipoSalida TINYINT
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @BorradorId INT;

    SELECT TOP (1) @BorradorId = BorradorId
    FROM dbo.SalidasBorradorLotes
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId
      AND TipoSalida = @TipoSalida
    ORDER BY Fecha DESC, BorradorId DESC;

    SELECT BorradorId
    FROM dbo.SalidasBorradorLotes
    WHERE BorradorId = @BorradorId;

    SELECT Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
    FROM dbo.SalidasBorradorDetalle
    WHERE BorradorId = @BorradorId
    ORDER BY BorradorDetalleId;
END;
GO

-- SalidasRepository.BorrarBorradorAsync: removes the drafts of folio, station and type, pallets
-- first.
CREATE OR ALTER PROCEDURE dbo.sp_SalidasBorrador_Borrar
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @TipoSalida TINYINT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    DELETE d
    FROM dbo.SalidasBorradorDetalle d
    INNER JOIN dbo.SalidasBorradorLotes l
        ON l.BorradorId = d.BorradorId
    WHERE l.FolioLote = @FolioLote
      AND l.EstacionId = @EstacionId
      AND l.TipoSalida = @TipoSalida;

    DELETE FROM dbo.SalidasBorradorLotes
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId
      AND TipoSalida = @TipoSalida;

    COMMIT TRANSACTION;
END;
GO

-- SalidasRepository.BorrarBorradorDetalleAsync: removes one pallet from the drafts of folio,
-- station and type; the other pallets stay.
CREATE OR ALTER PROCEDURE dbo.sp_SalidasBorrador_BorrarDetalle
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @TipoSalida TINYINT,
    @Pallet NVARCHAR(20)
AS
BEGIN
    SET NOCOUNT ON;

    DELETE d
    FROM dbo.SalidasBorradorDetalle d
    INNER JOIN dbo.SalidasBorradorLotes l
        ON l.BorradorId = d.BorradorId
    WHERE l.FolioLote = @FolioLote
      AND l.EstacionId = @EstacionId
      AND l.TipoSalida = @TipoSalida
      AND d.Pallet = @Pallet;
END;
GO

/* ──────────────────────────── Salidas definitivas ──────────────────────────── */

-- SalidasRepository.GuardarDefinitivoDesdeBorradorAsync: moves the pallets of the newest draft
-- for folio, station and type into SalidasDetalle (net weight goes to PesoKg, the column the
-- totals and the ticket sum) and removes the draft, all in one transaction. No draft is an error.
CREATE OR ALTER PROCEDURE dbo.sp_Salidas_GuardarLote
    @FolioLote NVARCHAR(20),
    @EstacionId INT,
    @TipoSalida TINYINT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @BorradorId INT;

    BEGIN TRANSACTION;

    SELECT TOP (1) @BorradorId = BorradorId
    FROM dbo.SalidasBorradorLotes
    WHERE FolioLote = @FolioLote
      AND EstacionId = @EstacionId
      AND TipoSalida = @TipoSalida
    ORDER BY Fecha DESC, BorradorId DESC;

    IF @BorradorId IS NULL
    BEGIN
        ROLLBACK TRANSACTION;
        THROW 50000, N'No hay borrador de salida para guardar.', 1;
    END;

    INSERT INTO dbo.SalidasDetalle (FolioLote, EstacionId, TipoSalida, Pallet, PesoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg)
    SELECT @FolioLote, @EstacionId, @TipoSalida, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
    FROM dbo.SalidasBorradorDetalle
    WHERE BorradorId = @BorradorId
    ORDER BY BorradorDetalleId;

    DELETE FROM dbo.SalidasBorradorDetalle
    WHERE BorradorId = @BorradorId;

    DELETE FROM dbo.SalidasBorradorLotes
    WHERE BorradorId = @BorradorId;

    COMMIT TRANSACTION;
END;
GO

-- SalidasRepository.ObtenerTicketAsync reads two result sets:
--   1) the header (no row for an unknown folio): FolioLote, CodigoProveedor, EstacionNombre,
--      TipoSalida (cast to byte), KgSalida and TaraKgTotal (cast to decimal), CajasTotal (cast to
--      int); totals are zero when the type has no saved pallets yet;
--   2) the saved pallets of that type: Pallet, PesoKg, Cajas, TaraKg.
-- The station shown is the one where the last pallet of that type was saved.
CREATE OR ALTER PROCEDURE dbo.sp_Salidas_Ticket_Obtener
    @FolioLote NVARCHAR(20),
    @TipoSalida TINYINT
AS
BEGIN
    SET NOCOUNT ON;

    SELECT
        l.FolioLote,
        l.CodigoProveedor,
        COALESCE(est.Nombre, '') AS EstacionNombre,
        @TipoSalida AS TipoSalida,
        COALESCE(s.KgSalida, 0) AS KgSalida,
        COALESCE(s.TaraKgTotal, 0) AS TaraKgTotal,
        COALESCE(s.CajasTotal, 0) AS CajasTotal
    FROM dbo.Lotes l
    OUTER APPLY
    (
        SELECT SUM(sd.PesoKg) AS KgSalida, SUM(sd.TaraKg) AS TaraKgTotal, SUM(sd.Cajas) AS CajasTotal
        FROM dbo.SalidasDetalle sd
        WHERE sd.FolioLote = l.FolioLote
          AND sd.TipoSalida = @TipoSalida
    ) s
    OUTER APPLY
    (
        SELECT TOP (1) e.Nombre
        FROM dbo.SalidasDetalle sd
        INNER JOIN dbo.Estaciones e
            ON e.EstacionId = sd.EstacionId
        WHERE sd.FolioLote = l.FolioLote
          AND sd.TipoSalida = @TipoSalida
        ORDER BY sd.SalidaDetalleId DESC
    ) est
    WHERE l.FolioLote = @FolioLote;

    SELECT Pallet, PesoKg, Cajas, TaraKg
    FROM dbo.SalidasDetalle
    WHERE FolioLote = @FolioLote
      AND TipoSalida = @TipoSalida
    ORDER BY SalidaDetalleId;
END;
GO
