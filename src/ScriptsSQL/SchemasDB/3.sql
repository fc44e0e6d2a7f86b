CREATE OR ALTER PROCEDURE Schema_SP_GetSchemaVersion @Key NVARCHAR(50)
AS
SELECT SettingValue FROM SchemaSettings WHERE SettingKey = @Key
