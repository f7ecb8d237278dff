-- The query log: database SearchService, table Requests (SearchRequest), and the user that the
-- service's settings name (DbUserName / DbPassword).
CREATE DATABASE IF NOT EXISTS SearchService;
CREATE TABLE IF NOT EXISTS SearchService.Requests (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    CreatedAt DATETIME NOT NULL,
    IndexName VARCHAR(255),
    Query TEXT,
    UserGUID VARCHAR(64),
    AppName VARCHAR(255)
);
CREATE USER IF NOT EXISTS 'search'@'%' IDENTIFIED BY 'search';
GRANT SELECT, INSERT ON SearchService.* TO 'search'@'%';
