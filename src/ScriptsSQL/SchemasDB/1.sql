DROP TABLE IF EXISTS SchemaSettings;
CREATE TABLE SchemaSettings (SettingKey NVARCHAR(50) NOT NULL PRIMARY KEY, SettingValue NVARCHAR(50) NOT NULL);
INSERT INTO SchemaSettings (SettingKey, SettingValue) VALUES ('Schemas', '1.0');
