CREATE TABLE IF NOT EXISTS [BA_Principal] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [PrincipalId] INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS [BA_Instance] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT
);

CREATE TABLE IF NOT EXISTS [BA_MetadataDefinition] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [Definition] TEXT,
    [HideOnDisplayForm] BIT NOT NULL DEFAULT 0,
    [HideOnEditForm] BIT NOT NULL DEFAULT 0,
    [HideOnNewForm] BIT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [BA_SiteType] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [Image] TEXT,
    [Description] TEXT,
    [InstanceId] INTEGER NOT NULL REFERENCES [BA_Instance] ([Id])
);

CREATE TABLE IF NOT EXISTS [BA_SiteTypeMetadataDefinition] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [SiteTypeId] INTEGER NOT NULL REFERENCES [BA_SiteType] ([Id]),
    [MetadataDefinitionId] INTEGER NOT NULL REFERENCES [BA_MetadataDefinition] ([Id])
);

CREATE TABLE IF NOT EXISTS [BA_Site] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Name] TEXT,
    [Url] TEXT,
    [Status] INTEGER NOT NULL,
    [StatusLastChanged] DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS [BA_SiteHistory] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [SiteId] INTEGER NOT NULL REFERENCES [BA_Site] ([Id]),
    [StatusSetTo] INTEGER NOT NULL,
    [Created] DATETIME NOT NULL,
    [CreatedById] INTEGER NOT NULL REFERENCES [BA_Principal] ([Id]),
    [Message] TEXT
);

CREATE TABLE IF NOT EXISTS [Courses_InstanceConfiguration] (
    [Id] INTEGER PRIMARY KEY REFERENCES [BA_Instance] ([Id]),
    [SignupTemplate] TEXT,
    [DeregisterTemplate] TEXT,
    [MessageToTeacherTemplate] TEXT,
    [CourseCanceledTemplate] TEXT,
    [ShareTemplate] TEXT,
    [RegisterColleagureTemplate] TEXT,
    [AddedToWaitinglistTemplate] TEXT,
    [NoLongerOnWaitinglistTemplate] TEXT,
    [MetadataChangedTemplate] TEXT,
    [PrintParticipantsTemplate] TEXT,
    [CalendarInviteTemplate] TEXT,
    [CalendarCancelTemplate] TEXT,
    [UserMovedFromWaitingListTemplate] TEXT
);
