-- The ppt database that the table classes read and write. Column names and types match the
-- classes' properties, since rows are mapped onto them by column name.
CREATE DATABASE IF NOT EXISTS ppt;
USE ppt;

CREATE TABLE IF NOT EXISTS users (
  Uid int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  User varchar(64) NOT NULL,
  Admin char(1) NOT NULL DEFAULT 'N',
  DbUser varchar(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS definedcollections (
  DefId int unsigned NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Uid int NOT NULL,
  TypeId int unsigned NOT NULL,
  CollectionName varchar(255) NOT NULL,
  DiskDrive varchar(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS collectionpaths (
  ukey int NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DefId int NOT NULL,
  Path varchar(1024) NOT NULL
);

DELIMITER //
CREATE OR REPLACE PROCEDURE spAddDefinedCollections(IN usr int, IN typ int, IN cnm varchar(255), IN dd varchar(255))
BEGIN
  INSERT INTO definedcollections (Uid, TypeId, CollectionName, DiskDrive) VALUES (usr, typ, cnm, dd);
END //
CREATE OR REPLACE PROCEDURE spAddCollPath(IN defid int, IN pth varchar(1024))
BEGIN
  INSERT INTO collectionpaths (DefId, Path) VALUES (defid, pth);
END //
DELIMITER ;
