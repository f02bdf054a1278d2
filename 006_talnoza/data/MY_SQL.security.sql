-- Modelo de seguridad (talnoza.Login) para el motor MY_SQL (MariaDB/MySQL).
-- Cada tabla lleva las columnas de sistema de talnoza: sys_pk, sys_guid, sys_lock, sys_dtcreated,
-- sys_timestamp, sys_recver y sys_deleted.
-- Las contraseñas se guardan como MD5 en hexadecimal (minúsculas).

CREATE TABLE IF NOT EXISTS `usergroup` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `GroupID` VARCHAR(50) NOT NULL,
  `GroupName` VARCHAR(200) NULL,
  UNIQUE INDEX `ix_usergroup_GroupID` (`GroupID`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `tuser` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `UserID` VARCHAR(50) NOT NULL,
  `UserName` VARCHAR(200) NULL,
  `UserPwd` VARCHAR(32) NULL,
  UNIQUE INDEX `ix_tuser_UserID` (`UserID`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `usergroupmember` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `fk_group` INT NOT NULL,
  `fk_user` INT NOT NULL,
  INDEX `ix_usergroupmember_fk_group` (`fk_group`),
  INDEX `ix_usergroupmember_fk_user` (`fk_user`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `permission` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `PermissionID` VARCHAR(100) NOT NULL,
  `ParentID` VARCHAR(100) NULL,
  `Description` VARCHAR(200) NULL,
  UNIQUE INDEX `ix_permission_PermissionID` (`PermissionID`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `grouppermission` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `fk_group` INT NOT NULL,
  `PermissionID` VARCHAR(100) NOT NULL,
  INDEX `ix_grouppermission_fk_group` (`fk_group`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `usersession` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `fk_user` INT NULL,
  `UserID` VARCHAR(50) NULL,
  `IdSession` VARCHAR(32) NULL,
  `Machine` VARCHAR(100) NULL,
  `SessionStart` DATETIME NULL,
  `SessionEnd` DATETIME NULL,
  INDEX `ix_usersession_IdSession` (`IdSession`)
) CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS `temppermission` (
  `sys_pk` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `sys_guid` VARCHAR(32) NULL,
  `sys_lock` INT NOT NULL DEFAULT 0,
  `sys_dtcreated` DATETIME NULL,
  `sys_timestamp` DATETIME NULL,
  `sys_recver` INT NOT NULL DEFAULT 0,
  `sys_deleted` TINYINT(1) NOT NULL DEFAULT 0,
  `Code` VARCHAR(32) NOT NULL,
  `PermissionID` VARCHAR(100) NULL,
  `AuthUserID` VARCHAR(50) NULL,
  `Used` TINYINT(1) NOT NULL DEFAULT 0,
  UNIQUE INDEX `ix_temppermission_Code` (`Code`)
) CHARACTER SET utf8mb4;
