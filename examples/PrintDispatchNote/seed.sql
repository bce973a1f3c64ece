-- The few rows the example reads, loaded after src/Sql/datahub-schema.sql.
INSERT INTO [DatahubConfig].[Config].[Printers] ([ID], [Name], [Path], [Type], [LasernetPrinterBaseName], [WarehouseFSNumber], [Active], [CreatedTimestamp])
VALUES (1, 'Packing 1', '\\printserver.example\Packing1', 'Label', 'PACKING1', 'FS01', 1, '2026-01-05 08:00:00'),
       (2, 'Office', '\\printserver.example\Office', 'Document', 'OFFICE', 'FS01', 1, '2026-01-05 08:00:00'),
       (3, 'Old office', '\\printserver.example\Office2', 'Document', 'OFFICE2', 'FS02', 0, '2025-03-01 08:00:00');
GO

INSERT INTO [DatahubConfig].[Config].[NumberSeries] ([Name], [LastUsedID]) VALUES ('FictionalBoxID', 1041);
GO
