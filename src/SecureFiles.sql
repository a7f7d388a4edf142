CREATE TABLE IF NOT EXISTS SecureFiles
(
    FileId TEXT PRIMARY KEY,
    Filename TEXT NOT NULL,
    SourceDirectory TEXT NOT NULL,
    AddedOn TEXT NOT NULL,
    DeleteOn TEXT NOT NULL
);
