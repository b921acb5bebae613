-- Registers LicenseCubeRollup.dll (its bytes substituted for <base64>) and its aggregates, type, functions
-- and procedures in the database <database_name>.
EXEC sp_configure 'clr enabled', 1
GO
RECONFIGURE
GO
DECLARE @assembly varbinary(max) = CAST(N'' AS xml).value('xs:base64Binary("<base64>")', 'varbinary(max)');
CREATE ASSEMBLY LicenseCubeRollup FROM @assembly WITH PERMISSION_SET = SAFE
GO
CREATE TYPE IDValuePair EXTERNAL NAME LicenseCubeRollup.IDValuePair
GO
CREATE AGGREGATE CommaJoin (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME LicenseCubeRollup.CommaJoin
GO
CREATE AGGREGATE SumDistinct (@pair IDValuePair) RETURNS float EXTERNAL NAME LicenseCubeRollup.SumDistinct
GO
CREATE FUNCTION MakeIDValuePair (@id bigint, @value float) RETURNS IDValuePair AS EXTERNAL NAME LicenseCubeRollup.UserDefinedFunctions.MakeIDValuePair
GO
CREATE FUNCTION QSMatch (@candidate nvarchar(4000), @abbreviation nvarchar(4000)) RETURNS float AS EXTERNAL NAME LicenseCubeRollup.UserDefinedFunctions.QSMatch
GO
CREATE FUNCTION HeadTailMerge (@head nvarchar(4000), @tail nvarchar(4000)) RETURNS nvarchar(4000) AS EXTERNAL NAME LicenseCubeRollup.UserDefinedFunctions.HeadTailMerge
GO
CREATE PROCEDURE CreateCatalogViews AS EXTERNAL NAME LicenseCubeRollup.StoredProcedures.CreateCatalogViews
GO
CREATE PROCEDURE LicenseCubePartialRollup AS EXTERNAL NAME LicenseCubeRollup.StoredProcedures.LicenseCubePartialRollup
GO
CREATE PROCEDURE RollupLicenseCube AS EXTERNAL NAME LicenseCubeRollup.StoredProcedures.RollupLicenseCube
GO
