-- The DefinedList table that DefinedListRepository and DefinedListQuery read, with DefinedListItem's columns.
CREATE TABLE IF NOT EXISTS DefinedList (
    Id                      INT AUTO_INCREMENT PRIMARY KEY,
    DefinedListType         VARCHAR(100) NOT NULL,
    DefinedListValue        VARCHAR(255) NOT NULL,
    DefinedListDescription  VARCHAR(255) NULL,
    ExternalSystemID        VARCHAR(100) NULL,
    DefinedListDefault      TINYINT(1) NOT NULL DEFAULT 0,
    DefinedListSort         INT NOT NULL DEFAULT 0,
    DateUpdated             DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
