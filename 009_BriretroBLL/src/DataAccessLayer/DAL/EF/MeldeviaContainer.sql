CREATE TABLE [Settings] (
    [Key] TEXT NOT NULL,
    [Value] TEXT,
    [Date] DATETIMEOFFSET NOT NULL
);

CREATE TABLE [OmniaSetting] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [OmniaUrl] TEXT,
    [OmniaAdminUrl] TEXT,
    [ExtendedProperties] TEXT
);

CREATE TABLE [MeldeviaConfiguration] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Xml] TEXT NOT NULL,
    [Version] TEXT NOT NULL,
    [Created] DATETIME NOT NULL
);
