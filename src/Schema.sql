-- The tables that SQLDatabase's jobs read and update, with only the columns that the code names,
-- and the rows that its updates address. Load it into the application's database, e.g.
--   mariadb appdb < src/Schema.sql
CREATE TABLE SystemDefaults (
    cProperty VARCHAR(100) NOT NULL PRIMARY KEY,
    cValue VARCHAR(255) NOT NULL DEFAULT '',
    lActive SMALLINT NOT NULL DEFAULT 0
);

CREATE TABLE MobileConfig (
    nMobileConfigUID CHAR(36) NOT NULL PRIMARY KEY,
    cCheckOutDirectory VARCHAR(255) NOT NULL DEFAULT '',
    cCheckInDirectory VARCHAR(255) NOT NULL DEFAULT '',
    cMetCalSharedFilesDirectory VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE Servers (
    cReferenceNumber VARCHAR(100) NOT NULL DEFAULT '',
    cStatus VARCHAR(20) NOT NULL DEFAULT '',
    cExportAction VARCHAR(255) NOT NULL DEFAULT '',
    cExportLocation VARCHAR(255) NOT NULL DEFAULT ''
);

CREATE TABLE Version (
    cVersion VARCHAR(50) NOT NULL,
    lActive SMALLINT NOT NULL DEFAULT 0
);

INSERT INTO SystemDefaults (cProperty) VALUES
    ('Reports - Default Reports directory'),
    ('Reports - Default System directory'),
    ('Reports - Customer Portal reports directory'),
    ('Reports - Customer Portal system directory'),
    ('Import - Data Directory'),
    ('Import - Files Directory');

INSERT INTO MobileConfig (nMobileConfigUID) VALUES ('B4934890-7950-41B3-B093-4BFC6D4B4A51');

INSERT INTO Servers (cStatus) VALUES ('Active');
