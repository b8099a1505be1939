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

CREATE TABLE IF NOT EXISTS [RepositoryConfig] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [EnablePublishing] BIT NOT NULL DEFAULT 0,
    [ExternalSharing] BIT,
    [LCID] INTEGER NOT NULL DEFAULT 1033
);

CREATE TABLE IF NOT EXISTS [RepositoryRoleDefinition] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [RepositoryConfigId] INTEGER NOT NULL REFERENCES [RepositoryConfig] ([Id]),
    [Name] TEXT NOT NULL,
    [Description] TEXT,
    [BasePermissions] TEXT
);

CREATE TABLE IF NOT EXISTS [SiteRepository] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Url] TEXT NOT NULL,
    [Type] INTEGER NOT NULL,
    [Status] INTEGER NOT NULL,
    [StatusLastChanged] DATETIME NOT NULL,
    [RepositoryConfigId] INTEGER NOT NULL REFERENCES [RepositoryConfig] ([Id])
);

CREATE TABLE IF NOT EXISTS [SiteRepositoryWebSite] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Url] TEXT NOT NULL,
    [RepositoryId] INTEGER NOT NULL REFERENCES [SiteRepository] ([Id]),
    [SharePointWebId] TEXT NOT NULL,
    [LastChecked] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [PL_Category] (
    [CategoryID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [IsSystemCategory] BIT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [PL_Link] (
    [LinkID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [CategoryID] INTEGER REFERENCES [PL_Category] ([CategoryID]),
    [Name] TEXT,
    [Type] INTEGER NOT NULL,
    [Url] TEXT,
    [Description] TEXT,
    [ImageUrl] TEXT,
    [OpenInNewWindow] BIT NOT NULL DEFAULT 0,
    [PrincipalID] INTEGER,
    [BackgroundColor] TEXT,
    [FontColor] TEXT,
    [IconName] TEXT,
    [IsRound] BIT NOT NULL DEFAULT 0,
    [UseIcon] BIT NOT NULL DEFAULT 0,
    [IsSystemLink] BIT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [PL_LinkViewer] (
    [LinkID] INTEGER NOT NULL REFERENCES [PL_Link] ([LinkID]),
    [PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    PRIMARY KEY ([LinkID], [PrincipalID])
);

CREATE TABLE IF NOT EXISTS [PL_View] (
    [ViewID] UNIQUEIDENTIFIER PRIMARY KEY,
    [AllowPersonalLinks] BIT NOT NULL DEFAULT 0,
    [AllowUserSortPredefLinks] BIT NOT NULL DEFAULT 0,
    [AllowUserDeletePredefLinks] BIT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [PL_ViewLink] (
    [LinkID] INTEGER NOT NULL REFERENCES [PL_Link] ([LinkID]) ON DELETE CASCADE,
    [ViewID] UNIQUEIDENTIFIER NOT NULL REFERENCES [PL_View] ([ViewID]),
    PRIMARY KEY ([LinkID], [ViewID])
);

CREATE TABLE IF NOT EXISTS [PL_ViewLinkDenied] (
    [PrincipalID] INTEGER NOT NULL,
    [ViewID] UNIQUEIDENTIFIER NOT NULL,
    [LinkID] INTEGER NOT NULL REFERENCES [PL_Link] ([LinkID]) ON DELETE CASCADE,
    PRIMARY KEY ([PrincipalID], [ViewID], [LinkID])
);

CREATE TABLE IF NOT EXISTS [PL_UserCategory] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [ViewId] UNIQUEIDENTIFIER NOT NULL REFERENCES [PL_View] ([ViewID])
);

CREATE TABLE IF NOT EXISTS [PL_LinkOrder] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ViewID] UNIQUEIDENTIFIER NOT NULL,
    [PrincipalID] INTEGER NOT NULL,
    [UserCategoryId] INTEGER NOT NULL REFERENCES [PL_UserCategory] ([Id]),
    [Order] TEXT
);

-- The links whose ids a link order holds.
CREATE VIEW IF NOT EXISTS [PL_LinkOrderLink] AS
    SELECT o.[Id] AS [LinkOrderId], l.[LinkID] AS [LinkID] FROM [PL_LinkOrder] o
    JOIN [PL_Link] l ON ',' || REPLACE(o.[Order], ' ', '') || ',' LIKE '%,' || l.[LinkID] || ',%';

CREATE TABLE IF NOT EXISTS [PL_CategoryOrder] (
    [ViewID] UNIQUEIDENTIFIER NOT NULL,
    [PrincipalID] INTEGER NOT NULL,
    [Order] TEXT,
    PRIMARY KEY ([ViewID], [PrincipalID])
);

CREATE TABLE IF NOT EXISTS [Version_ModernSitecollections] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Url] TEXT NOT NULL,
    [SiteType] TEXT
);

CREATE TABLE IF NOT EXISTS [SitecollectionTaskQueue] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [SitecollectionID] INTEGER NOT NULL REFERENCES [Version_Sitecollections] ([Id]),
    [Progress] INTEGER NOT NULL,
    [Total] INTEGER NOT NULL,
    [Message] TEXT,
    [Queued] DATETIME NOT NULL,
    [Started] DATETIME,
    [Ended] DATETIME
);

CREATE TABLE IF NOT EXISTS [MeldeviaWebApplicationSet] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [SiteName] TEXT NOT NULL,
    [Status] TEXT,
    [Updated] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [TimerJobInformation] (
    [Name] TEXT PRIMARY KEY,
    [Started] DATETIME NOT NULL,
    [Ended] DATETIME,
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

CREATE TABLE IF NOT EXISTS [NB_Channel] (
    [ChannelID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT NOT NULL,
    [ParentID] INTEGER REFERENCES [NB_Channel] ([ChannelID]),
    [BreakRightsInherit] BOOLEAN NOT NULL DEFAULT 0,
    [CanContainItems] BOOLEAN NOT NULL DEFAULT 1,
    [SortOrder] INTEGER NOT NULL DEFAULT 0,
    [PermissionTarget] TEXT,
    [PermissionTargetType] INTEGER NOT NULL DEFAULT 0,
    [Modified] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [NB_ChannelRights] (
    [ChannelID] INTEGER NOT NULL REFERENCES [NB_Channel] ([ChannelID]) ON DELETE CASCADE,
    [PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    [Level] INTEGER NOT NULL,
    PRIMARY KEY ([ChannelID], [PrincipalID], [Level])
);

CREATE TABLE IF NOT EXISTS [NB_ContentType] (
    [ContentTypeID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT NOT NULL,
    [IsActive] BOOLEAN NOT NULL
);

INSERT OR IGNORE INTO [NB_ContentType] ([ContentTypeID], [Name], [IsActive]) VALUES (1, 'News', 1);

CREATE TABLE IF NOT EXISTS [NB_ChannelNB_ContentType] (
    [NB_Channel_ChannelID] INTEGER NOT NULL REFERENCES [NB_Channel] ([ChannelID]) ON DELETE CASCADE,
    [NB_ContentType_ContentTypeID] INTEGER NOT NULL REFERENCES [NB_ContentType] ([ContentTypeID]),
    PRIMARY KEY ([NB_Channel_ChannelID], [NB_ContentType_ContentTypeID])
);

CREATE TABLE IF NOT EXISTS [NB_ChannelSet] (
    [ChannelSetID] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE IF NOT EXISTS [NB_View] (
    [ViewID] GUID PRIMARY KEY,
    [DeviceIdentifier] TEXT,
    [ExtendedProperties] TEXT,
    [ChannelSetID] INTEGER NOT NULL REFERENCES [NB_ChannelSet] ([ChannelSetID])
);

CREATE TABLE IF NOT EXISTS [NB_ChannelSetChannel] (
    [ChannelSetID] INTEGER NOT NULL REFERENCES [NB_ChannelSet] ([ChannelSetID]),
    [ChannelID] INTEGER NOT NULL REFERENCES [NB_Channel] ([ChannelID]) ON DELETE CASCADE,
    [Visible] BOOLEAN NOT NULL,
    PRIMARY KEY ([ChannelSetID], [ChannelID])
);

CREATE TABLE IF NOT EXISTS [NB_ChannelSetMandatoryPrincipal] (
    [ChannelSetID] INTEGER NOT NULL REFERENCES [NB_ChannelSet] ([ChannelSetID]),
    [ChannelID] INTEGER NOT NULL REFERENCES [NB_Channel] ([ChannelID]) ON DELETE CASCADE,
    [PrincipalID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    PRIMARY KEY ([ChannelSetID], [ChannelID], [PrincipalID])
);

CREATE TABLE IF NOT EXISTS [NB_Item] (
    [ItemID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Heading] TEXT,
    [Content] TEXT,
    [TranslatedValues] TEXT,
    [NB_AuthorID] INTEGER NOT NULL REFERENCES [Principal] ([PrincipalID]),
    [Created] DATETIME NOT NULL,
    [Modified] DATETIME NOT NULL,
    [Startdate] DATETIME NOT NULL,
    [Enddate] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [NB_ItemNB_Channel] (
    [NB_Item_ItemID] INTEGER NOT NULL REFERENCES [NB_Item] ([ItemID]) ON DELETE CASCADE,
    [NB_Channel_ChannelID] INTEGER NOT NULL REFERENCES [NB_Channel] ([ChannelID]) ON DELETE CASCADE,
    PRIMARY KEY ([NB_Item_ItemID], [NB_Channel_ChannelID])
);

CREATE TABLE IF NOT EXISTS [NB_Tags] (
    [TermId] GUID PRIMARY KEY,
    [Labels] TEXT NOT NULL,
    [TermSetId] GUID NOT NULL
);

CREATE TABLE IF NOT EXISTS [NB_Item_Tags] (
    [NB_Item_ItemID] INTEGER NOT NULL REFERENCES [NB_Item] ([ItemID]) ON DELETE CASCADE,
    [NB_Tags_TermId] GUID NOT NULL REFERENCES [NB_Tags] ([TermId]),
    PRIMARY KEY ([NB_Item_ItemID], [NB_Tags_TermId])
);

CREATE TABLE IF NOT EXISTS [NB_SyncItems] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [ItemId] INTEGER NOT NULL,
    [DestinationId] TEXT NOT NULL,
    [SyncType] INTEGER NOT NULL,
    [Synchronized] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [Comment] (
    [CommentID] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Content] TEXT,
    [TargetType] INTEGER NOT NULL,
    [ComputedNB_ItemId] INTEGER REFERENCES [NB_Item] ([ItemID]) ON DELETE CASCADE,
    [Status] INTEGER NOT NULL,
    [DatePosted] DATETIME NOT NULL,
    [DateModified] DATETIME
);
