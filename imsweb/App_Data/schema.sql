-- ims database, created by ims.DAL.Db when the SQLite file has no tables yet.

-- Tables of Mono's SqliteMembershipProvider, SqliteRoleProvider and SqliteProfileProvider
CREATE TABLE Users (
    pId CHAR(36) NOT NULL PRIMARY KEY,
    Username VARCHAR(255) NOT NULL,
    ApplicationName VARCHAR(255) NOT NULL,
    Email VARCHAR(128),
    Comment VARCHAR(128),
    Password VARCHAR(255) NOT NULL,
    PasswordQuestion VARCHAR(255),
    PasswordAnswer VARCHAR(255),
    IsApproved BOOLEAN,
    LastActivityDate DATETIME,
    LastLoginDate DATETIME,
    LastPasswordChangedDate DATETIME,
    CreationDate DATETIME,
    IsOnLine BOOLEAN,
    IsLockedOut BOOLEAN,
    LastLockedOutDate DATETIME,
    FailedPasswordAttemptCount INTEGER,
    FailedPasswordAttemptWindowStart DATETIME,
    FailedPasswordAnswerAttemptCount INTEGER,
    FailedPasswordAnswerAttemptWindowStart DATETIME,
    UNIQUE (Username, ApplicationName)
);
CREATE TABLE Roles (
    Rolename VARCHAR(255) NOT NULL,
    ApplicationName VARCHAR(255) NOT NULL,
    PRIMARY KEY (Rolename, ApplicationName)
);
CREATE TABLE UsersInRoles (
    Username VARCHAR(255) NOT NULL,
    Rolename VARCHAR(255) NOT NULL,
    ApplicationName VARCHAR(255) NOT NULL,
    PRIMARY KEY (Username, Rolename, ApplicationName)
);
CREATE TABLE Profiles (
    pId CHAR(36) NOT NULL PRIMARY KEY,
    Username VARCHAR(255) NOT NULL,
    ApplicationName VARCHAR(255) NOT NULL,
    IsAnonymous BOOLEAN,
    LastActivityDate DATETIME,
    LastUpdatedDate DATETIME
);
CREATE TABLE ProfileData (
    pId CHAR(36) NOT NULL PRIMARY KEY,
    Profile CHAR(36) NOT NULL,
    Name VARCHAR(255) NOT NULL,
    ValueString TEXT,
    ValueBinary BLOB
);

-- System settings: the row 'Vars' holds the serialized EnvironmentVars
CREATE TABLE Settings (Name TEXT PRIMARY KEY, Value BLOB);

-- Seed roles: the system administrators, and the default role that EnvironmentVars.DefaultRole names
INSERT INTO Roles (Rolename, ApplicationName) VALUES ('系统管理员', 'ims');
INSERT INTO Roles (Rolename, ApplicationName) VALUES ('普通用户', 'ims');

-- Powers, by role: system powers, powers on templets (MainPower is an OperatePower: 0 None, 1 Read,
-- 2 Add, 3 Delete, 4 Edit; HiddenFields and ReadOnlyFields are comma-separated field IDs) and on directories
CREATE TABLE RolePowers (
    Role TEXT PRIMARY KEY,
    SysAdmin BOOLEAN NOT NULL DEFAULT 0,
    EnCreatTemplet BOOLEAN NOT NULL DEFAULT 0,
    AllowMail BOOLEAN NOT NULL DEFAULT 0,
    AllowSms BOOLEAN NOT NULL DEFAULT 0
);
CREATE TABLE TempletPowers (
    Role TEXT NOT NULL,
    TempletID INTEGER NOT NULL,
    MainPower INTEGER NOT NULL,
    HiddenFields TEXT,
    ReadOnlyFields TEXT,
    PRIMARY KEY (Role, TempletID)
);
CREATE TABLE DirPowers (
    Role TEXT NOT NULL,
    DirID INTEGER NOT NULL,
    Power INTEGER NOT NULL,
    PRIMARY KEY (Role, DirID)
);
INSERT INTO RolePowers (Role, SysAdmin, EnCreatTemplet, AllowMail, AllowSms) VALUES ('系统管理员', 1, 1, 1, 1);

-- Users' extra data and the units (organisations) they belong to
CREATE TABLE UserExInfo (
    UserName TEXT PRIMARY KEY,
    UnitID INTEGER,
    Sex BOOLEAN,
    Phone TEXT,
    Address TEXT,
    Zip TEXT,
    RealName TEXT
);
CREATE TABLE Units (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, ParentID INTEGER NOT NULL);

-- Templets (Data: the serialized ims.Model.Templet), their folders and fields (Data: the serialized
-- ims.Model.Field); each templet's records are in a table of its own, TableName
CREATE TABLE TempletFolders (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, ParentID INTEGER NOT NULL);
CREATE TABLE Templets (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE,
    TableName TEXT NOT NULL UNIQUE,
    FolderID INTEGER NOT NULL,
    Creator TEXT,
    Data BLOB
);
CREATE TABLE Fields (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    TempletID INTEGER NOT NULL,
    FieldName TEXT NOT NULL,
    Data BLOB
);

-- Directories that records are filed in
CREATE TABLE Dirs (ID INTEGER PRIMARY KEY AUTOINCREMENT, DirName TEXT NOT NULL, ParentID INTEGER NOT NULL);
