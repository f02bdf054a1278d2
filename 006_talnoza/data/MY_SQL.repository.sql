-- Repositorio de conexiones (talnoza.Connections.ConnectionSetDB) para el motor MY_SQL (MariaDB/MySQL).
-- Son las tablas que crea Manager.CreateStructDataBaseConnecction a partir de las entidades AppDB,
-- CnnDB y DicDB (talnoza.Data.DataModel), con las columnas de sistema sys_pk, sys_guid,
-- sys_lock, sys_dtcreated, sys_timestamp, sys_recver y sys_deleted.

CREATE TABLE IF NOT EXISTS `AppDB` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32),
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `AppName` VARCHAR(500) NOT NULL,
  INDEX `ix_AppDB_AppName` (`AppName`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `CnnDB` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32),
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `CnnName` VARCHAR(500) NOT NULL,
  `CnnSettings` VARCHAR(2000) NOT NULL,
  `Fk_App` INT NOT NULL,
  `CnnDefault` TINYINT(1) NULL,
  `CnnEngine` VARCHAR(50) NULL,
  INDEX `ix_CnnDB_CnnName` (`CnnName`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `DicDB` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32),
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `DicEngine` VARCHAR(50) NOT NULL,
  `DicFkApp` INT NOT NULL,
  `DicFkCnn` INT NULL,
  `DicData` MEDIUMTEXT NULL,
  INDEX `ix_DicDB_DicFkCnn` (`DicFkCnn`)
) CHARACTER SET utf8mb4;
