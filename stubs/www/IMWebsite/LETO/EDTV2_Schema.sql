USE [EDTV2]
GO
IF OBJECT_ID(N'dbo.SourceConfig') IS NULL CREATE TABLE dbo.SourceConfig (ConfigKey nvarchar(100) NOT NULL PRIMARY KEY, ConfigValue nvarchar(400) NULL)
GO
IF OBJECT_ID(N'dbo.LoaderType') IS NULL CREATE TABLE dbo.LoaderType (LoaderTypeName nvarchar(50) NOT NULL PRIMARY KEY, RunDuration int NOT NULL)
GO
IF OBJECT_ID(N'dbo.Practice') IS NULL CREATE TABLE dbo.Practice (PracticeCode nvarchar(20) NOT NULL PRIMARY KEY)
GO
