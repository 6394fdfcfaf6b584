USE [EDTV2]
GO
IF NOT EXISTS (SELECT 1 FROM dbo.Practice WHERE PracticeCode = '***PRACTICECODE***') INSERT INTO dbo.Practice (PracticeCode) VALUES ('***PRACTICECODE***')
GO
IF NOT EXISTS (SELECT 1 FROM dbo.LoaderType WHERE LoaderTypeName = 'LETO') INSERT INTO dbo.LoaderType (LoaderTypeName, RunDuration) VALUES ('LETO', 60)
GO
