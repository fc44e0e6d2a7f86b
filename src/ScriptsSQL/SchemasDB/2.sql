DROP TABLE IF EXISTS SchemaTemplate;
CREATE TABLE SchemaTemplate (TemplateName NVARCHAR(50) NOT NULL, ObjectName NVARCHAR(128) NOT NULL);
INSERT INTO SchemaTemplate (TemplateName, ObjectName) VALUES
    ('DB_Directory', 'SchemaSettings'),
    ('DB_Directory', 'SchemaTemplate'),
    ('DB_Directory', 'Schema_SP_GetSchemaVersion'),
    ('DB_Directory', 'Schema_SP_ValidateDB'),
    ('DB_Directory', 'Instancia'),
    ('Master', 'spBackupDB'),
    ('Master', 'spRestoreDB'),
    ('ADD_Catalogos', 'Catalogo'),
    ('ADD_Catalogos', 'CatalogoDetalle'),
    ('Content', 'Contenido'),
    ('DocumentMetadata', 'MetadatoDocumento');
