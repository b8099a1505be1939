CREATE TABLE IF NOT EXISTS [Settings] (
    [Key] TEXT NOT NULL,
    [Value] TEXT,
    [Date] DATETIMEOFFSET NOT NULL
);

CREATE TABLE IF NOT EXISTS [OmniaSetting] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [OmniaUrl] TEXT,
    [OmniaAdminUrl] TEXT,
    [ExtendedProperties] TEXT
);

CREATE TABLE IF NOT EXISTS [MeldeviaConfiguration] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Xml] TEXT NOT NULL,
    [Version] TEXT NOT NULL,
    [Created] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [Principal] (
    [PrincipalID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [LoginName] TEXT NOT NULL UNIQUE,
    [DisplayName] TEXT,
    [Email] TEXT,
    [GroupId] TEXT,
    [Type] INTEGER NOT NULL,
    [LanguageTag] TEXT
);

INSERT OR IGNORE INTO [Principal] ([PrincipalID], [LoginName], [DisplayName], [Type]) VALUES (1, 'c:0(.s|true', 'Everyone', 1);

CREATE TABLE IF NOT EXISTS [PrincipalGrouping] (
    [Groups_PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    [Members_PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    PRIMARY KEY ([Groups_PrincipalID], [Members_PrincipalID])
);

CREATE TABLE IF NOT EXISTS [PrincipalRole] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    [Role] TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS [Version_Sitecollections] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Url] TEXT NOT NULL,
    [Status] TEXT,
    [Message] TEXT
);

CREATE TABLE IF NOT EXISTS [ManualPageRead] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    [PageListId] TEXT NOT NULL,
    [PageId] TEXT NOT NULL,
    [PageVersion] INTEGER NOT NULL,
    [Created] DATETIME NOT NULL
);
