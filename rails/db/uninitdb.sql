-- Drops what initdb.sql registers, so that it can register a newer LicenseCubeRollup.dll.
DROP PROCEDURE RollupLicenseCube
GO
DROP PROCEDURE LicenseCubePartialRollup
GO
DROP PROCEDURE CreateCatalogViews
GO
DROP FUNCTION HeadTailMerge
GO
DROP FUNCTION QSMatch
GO
DROP FUNCTION MakeIDValuePair
GO
DROP AGGREGATE SumDistinct
GO
DROP AGGREGATE CommaJoin
GO
DROP TYPE IDValuePair
GO
DROP ASSEMBLY LicenseCubeRollup
GO
