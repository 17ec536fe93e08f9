-- WebDedip stored procedures (MariaDB), one per procedure the C# code calls.
-- Load after schema.sql: mysql dedip < procedures.sql (reloadable).
-- Bit parameters a caller may leave out arrive as NULL and count as false.
-- Result-set columns are typed for the callers' getters: INT for GetInt32,
-- BOOLEAN (TINYINT(1)) for GetBoolean, VARCHAR for GetString.

DELIMITER //

-- ===== users =====

-- @userId: -1 unknown user or wrong password (case-sensitive), -2 already logged in,
-- else the user's id, and the login (flag, time, ip) is recorded.
DROP PROCEDURE IF EXISTS AuthUser//
CREATE PROCEDURE AuthUser(IN userName VARCHAR(8), IN pwd VARCHAR(10), IN loginTime DATETIME,
                          IN ipAddress VARCHAR(15), OUT userId INT)
BEGIN
  DECLARE v_id INT DEFAULT NULL;
  DECLARE v_in BOOLEAN DEFAULT 0;
  SELECT u.id, u.logged_in INTO v_id, v_in FROM users u
   WHERE u.user_name = userName AND BINARY u.pwd = BINARY pwd LIMIT 1;
  IF v_id IS NULL THEN SET userId = -1;
  ELSEIF v_in THEN SET userId = -2;
  ELSE
    UPDATE users SET logged_in = 1, login_time = loginTime, ip_address = ipAddress WHERE id = v_id;
    SET userId = v_id;
  END IF;
END//

DROP PROCEDURE IF EXISTS LogOutUser//
CREATE PROCEDURE LogOutUser(IN userId INT, IN logoutTime DATETIME)
BEGIN
  UPDATE users SET logged_in = 0, logout_time = logoutTime WHERE id = userId;
END//

DROP PROCEDURE IF EXISTS LogoutAllUsers//
CREATE PROCEDURE LogoutAllUsers(IN logoutTime DATETIME)
BEGIN
  UPDATE users SET logged_in = 0, logout_time = logoutTime WHERE logged_in = 1;
END//

-- The other users: name, id.
DROP PROCEDURE IF EXISTS GetDedipUsers//
CREATE PROCEDURE GetDedipUsers(IN userId INT)
BEGIN
  SELECT user_name, id FROM users WHERE id <> userId ORDER BY user_name;
END//

-- ===== apps =====

-- The owner's apps (only SAMD ones when onlySamdApps): name, id, samd, counter.
DROP PROCEDURE IF EXISTS GetUserApps//
CREATE PROCEDURE GetUserApps(IN ownerId INT, IN onlySamdApps BOOLEAN)
BEGIN
  SELECT app_name, id, samd, counter FROM apps
   WHERE owner_id = ownerId AND (IFNULL(onlySamdApps, 0) = 0 OR samd = 1)
   ORDER BY app_name;
END//

-- getAppProcs false: RS description, status, button-matrix rows.
-- getAppProcs true: RS1 counter, name, status, app action; RS2 ids of all its procs (FTs too);
-- RS3 (only when buildingApp) its input files: id, name.
DROP PROCEDURE IF EXISTS GetAppInfo//
CREATE PROCEDURE GetAppInfo(IN appId INT, IN getAppProcs BOOLEAN, IN buildingApp BOOLEAN)
BEGIN
  IF IFNULL(getAppProcs, 0) = 0 THEN
    SELECT description, status, btn_matrix_rows FROM apps WHERE id = appId;
  ELSE
    SELECT counter, app_name, status, app_action FROM apps WHERE id = appId;
    SELECT id FROM procs WHERE app_id = appId ORDER BY row_num, col_num;
    IF IFNULL(buildingApp, 0) THEN
      SELECT id, file_name FROM files WHERE app_id = appId AND file_type = 'input' ORDER BY id;
    END IF;
  END IF;
END//

-- appId -1 when the owner already has an app of that name. New app: 'Raw', counter 0, action 0.
DROP PROCEDURE IF EXISTS InsertApp//
CREATE PROCEDURE InsertApp(IN appName VARCHAR(15), IN description VARCHAR(200), IN samd BOOLEAN,
                           IN ownerId INT, IN btnMatrixNumRows TINYINT UNSIGNED, OUT appId INT)
BEGIN
  IF EXISTS (SELECT 1 FROM apps WHERE owner_id = ownerId AND app_name = appName) THEN
    SET appId = -1;
  ELSE
    INSERT INTO apps (owner_id, app_name, description, samd, counter, status, app_action, btn_matrix_rows)
    VALUES (ownerId, appName, IFNULL(description, ''), IFNULL(samd, 0), 0, 'Raw', 0, btnMatrixNumRows);
    SET appId = LAST_INSERT_ID();
  END IF;
END//

-- appUpdatedCompletely false (nothing changed) when another app of the owner has the new name
-- or the app is not the owner's.
DROP PROCEDURE IF EXISTS UpdateApp//
CREATE PROCEDURE UpdateApp(IN ownerId INT, IN appId INT, IN appName VARCHAR(15),
                           IN description VARCHAR(200), IN samd BOOLEAN, OUT appUpdatedCompletely BOOLEAN)
BEGIN
  IF EXISTS (SELECT 1 FROM apps WHERE owner_id = ownerId AND app_name = appName AND id <> appId)
     OR NOT EXISTS (SELECT 1 FROM apps WHERE id = appId AND owner_id = ownerId) THEN
    SET appUpdatedCompletely = 0;
  ELSE
    UPDATE apps SET apps.app_name = appName, apps.description = IFNULL(description, ''), apps.samd = IFNULL(samd, 0)
      WHERE apps.id = appId;
    SET appUpdatedCompletely = 1;
  END IF;
END//

-- Removes the app with its procs, dependencies, files and lists.
DROP PROCEDURE IF EXISTS DelApp//
CREATE PROCEDURE DelApp(IN appId INT)
BEGIN
  DELETE FROM input_file_targets WHERE app_id = appId;
  DELETE df FROM dep_files df JOIN procs p ON p.id = df.dep_id WHERE p.app_id = appId;
  DELETE c FROM chosen_input_files c JOIN procs p ON p.id = c.proc_id WHERE p.app_id = appId;
  DELETE f FROM files f JOIN procs p ON p.id = f.proc_id WHERE p.app_id = appId;
  DELETE FROM files WHERE app_id = appId;
  DELETE FROM procs WHERE app_id = appId AND proc_name = 'FT';
  DELETE FROM procs WHERE app_id = appId;
  DELETE FROM apps WHERE id = appId;
END//

DROP PROCEDURE IF EXISTS UpdateAppAction//
CREATE PROCEDURE UpdateAppAction(IN appId INT, IN appAction TINYINT UNSIGNED)
BEGIN
  UPDATE apps SET app_action = appAction WHERE id = appId;
END//

DROP PROCEDURE IF EXISTS UpdateAppStatus//
CREATE PROCEDURE UpdateAppStatus(IN app_Id INT, IN status VARCHAR(50))
BEGIN
  UPDATE apps SET apps.status = status WHERE id = app_Id;
END//

-- True when the app has a non-FT proc and all its non-FT procs are 'Configured'; the app's
-- status then becomes 'Configured'. Otherwise false, and a 'Configured' app goes back to 'Raw'.
DROP PROCEDURE IF EXISTS CheckAppConfigured//
CREATE PROCEDURE CheckAppConfigured(IN appId INT, OUT appConfigured BOOLEAN)
BEGIN
  IF EXISTS (SELECT 1 FROM procs WHERE app_id = appId AND proc_name <> 'FT')
     AND NOT EXISTS (SELECT 1 FROM procs WHERE app_id = appId AND proc_name <> 'FT'
                     AND status <> 'Configured') THEN
    UPDATE apps SET status = 'Configured' WHERE id = appId;
    SET appConfigured = 1;
  ELSE
    UPDATE apps SET status = 'Raw' WHERE id = appId AND status = 'Configured';
    SET appConfigured = 0;
  END IF;
END//

-- appActionNone: (re)compute the agents needing input files = agents running a non-FT proc of
-- the app that chose input files. Agents left with no chosen file are dropped from the list.
-- RS1: agent ids still in the list; then one RS per agent (same order): distinct input file ids
-- chosen by that agent's procs of the app.
DROP PROCEDURE IF EXISTS GetInputFileIdsNeedSendToNodes//
CREATE PROCEDURE GetInputFileIdsNeedSendToNodes(IN appId INT, IN appActionNone BOOLEAN)
BEGIN
  DECLARE v_agent INT;
  DECLARE v_done BOOLEAN DEFAULT 0;
  DECLARE cur CURSOR FOR SELECT agent_id FROM input_file_targets WHERE app_id = appId ORDER BY agent_id;
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET v_done = 1;
  IF IFNULL(appActionNone, 0) THEN
    DELETE FROM input_file_targets WHERE app_id = appId;
    INSERT INTO input_file_targets (app_id, agent_id)
      SELECT DISTINCT appId, p.node_id FROM procs p JOIN chosen_input_files c ON c.proc_id = p.id
       WHERE p.app_id = appId AND p.proc_name <> 'FT' AND p.node_id IS NOT NULL;
  ELSE
    DELETE t FROM input_file_targets t WHERE t.app_id = appId AND NOT EXISTS
      (SELECT 1 FROM procs p JOIN chosen_input_files c ON c.proc_id = p.id
        WHERE p.app_id = appId AND p.proc_name <> 'FT' AND p.node_id = t.agent_id);
  END IF;
  SELECT agent_id FROM input_file_targets WHERE app_id = appId ORDER BY agent_id;
  OPEN cur;
  rd: LOOP
    FETCH cur INTO v_agent;
    IF v_done THEN LEAVE rd; END IF;
    SELECT DISTINCT c.file_id FROM procs p JOIN chosen_input_files c ON c.proc_id = p.id
     WHERE p.app_id = appId AND p.proc_name <> 'FT' AND p.node_id = v_agent ORDER BY c.file_id;
  END LOOP;
  CLOSE cur;
END//

-- Removes the agent from the app's list; returns how many agents remain.
DROP PROCEDURE IF EXISTS DeleteNodeNeedSendInputFilesTo//
CREATE PROCEDURE DeleteNodeNeedSendInputFilesTo(IN appId INT, IN nodeId INT,
                                                OUT numNodesNeedSendInputFilesTo INT)
BEGIN
  DECLARE v_n INT;
  DELETE FROM input_file_targets WHERE app_id = appId AND agent_id = nodeId;
  SELECT COUNT(*) INTO v_n FROM input_file_targets WHERE app_id = appId;
  SET numNodesNeedSendInputFilesTo = v_n;
END//

-- The proc's app (-1 when there is no such proc).
DROP PROCEDURE IF EXISTS GetAppId//
CREATE PROCEDURE GetAppId(IN procId INT, OUT appId INT)
BEGIN
  DECLARE v_app INT DEFAULT -1;
  SELECT app_id INTO v_app FROM procs WHERE id = procId;
  SET appId = IFNULL(v_app, -1);
END//

DROP PROCEDURE IF EXISTS GetDedipAgents//
CREATE PROCEDURE GetDedipAgents()
BEGIN
  SELECT id, name, url, IFNULL(data_folder, '') FROM agents ORDER BY id;
END//

-- ===== procs =====

-- getProcInfoForBuildOrRun false: RS1 status, node id, terminal id, exec time, interactive,
--   source build, build.bat uploaded (source file build.bat), run.bat uploaded (executable file
--   run.bat), proc type; RS2 chosen input file ids.
-- true: RS1 name, status, node id, exec time, interactive, source build, proc action; when
--   buildingProc and not an FT: RS2 executable files (id, name), RS3 source files (id, name).
DROP PROCEDURE IF EXISTS GetProcInfo//
CREATE PROCEDURE GetProcInfo(IN procId INT, IN getProcInfoForBuildOrRun BOOLEAN, IN buildingProc BOOLEAN)
BEGIN
  DECLARE v_build BOOLEAN DEFAULT 0;
  DECLARE v_run BOOLEAN DEFAULT 0;
  DECLARE v_name VARCHAR(13) DEFAULT NULL;
  IF IFNULL(getProcInfoForBuildOrRun, 0) = 0 THEN
    SET v_build = EXISTS (SELECT 1 FROM files WHERE proc_id = procId AND file_name = 'build.bat' AND file_type = 'source');
    SET v_run = EXISTS (SELECT 1 FROM files WHERE proc_id = procId AND file_name = 'run.bat' AND file_type = 'executable');
    SELECT status, IFNULL(node_id, 0) AS node_id, IFNULL(terminal_id, '') AS terminal_id,
           IFNULL(exec_time, '') AS exec_time, interactive, source_build,
           v_build AS build_bat_uploaded, v_run AS run_bat_uploaded, IFNULL(proc_type, 0) AS proc_type
      FROM procs WHERE id = procId;
    SELECT file_id FROM chosen_input_files WHERE proc_id = procId ORDER BY file_id;
  ELSE
    SELECT proc_name, status, IFNULL(node_id, 0) AS node_id, IFNULL(exec_time, '') AS exec_time,
           interactive, source_build, proc_action
      FROM procs WHERE id = procId;
    SELECT proc_name INTO v_name FROM procs WHERE id = procId;
    IF IFNULL(buildingProc, 0) AND v_name IS NOT NULL AND v_name <> 'FT' THEN
      SELECT id, file_name FROM files WHERE proc_id = procId AND file_type = 'executable' ORDER BY id;
      SELECT id, file_name FROM files WHERE proc_id = procId AND file_type = 'source' ORDER BY id;
    END IF;
  END IF;
END//

-- procId -1 when the app already has a (non-FT) proc of that name. New proc: 'Raw', action 0.
DROP PROCEDURE IF EXISTS InsertProc//
CREATE PROCEDURE InsertProc(IN procName VARCHAR(13), IN app_Id INT, IN `row` TINYINT UNSIGNED,
                            IN col TINYINT UNSIGNED, IN nodeId INT, IN execTime VARCHAR(8),
                            IN `procType#` TINYINT UNSIGNED, IN interactive BOOLEAN,
                            IN terminalId VARCHAR(10), IN sourceBuild BOOLEAN, OUT procId INT)
BEGIN
  IF EXISTS (SELECT 1 FROM procs p WHERE p.app_id = app_Id AND p.proc_name = procName AND p.proc_name <> 'FT') THEN
    SET procId = -1;
  ELSE
    INSERT INTO procs (app_id, proc_name, row_num, col_num, node_id, exec_time, proc_type,
                       interactive, terminal_id, source_build, status, proc_action)
    VALUES (app_Id, procName, `row`, col, nodeId, execTime, `procType#`,
            IFNULL(interactive, 0), terminalId, IFNULL(sourceBuild, 0), 'Raw', 0);
    SET procId = LAST_INSERT_ID();
  END IF;
END//

-- procUpdatedCompletely false (nothing changed) when another proc of the app has the new name.
-- Otherwise updates the fields and replaces the chosen input files with the ids in
-- chosenIFsXml (<a><e i="4" /><e i="9" /></a>); ids that are not input files of the app are skipped.
DROP PROCEDURE IF EXISTS UpdateProc//
CREATE PROCEDURE UpdateProc(IN procId INT, IN procName VARCHAR(13), IN appId INT, IN nodeId INT,
                            IN execTime VARCHAR(8), IN `procType#` SMALLINT, IN interactive BOOLEAN,
                            IN terminalId VARCHAR(10), IN sourceBuild BOOLEAN, IN chosenIFsXml TEXT,
                            OUT procUpdatedCompletely BOOLEAN)
BEGIN
  DECLARE v_ids TEXT;
  DECLARE v_id VARCHAR(20);
  IF EXISTS (SELECT 1 FROM procs WHERE app_id = appId AND proc_name = procName
             AND proc_name <> 'FT' AND id <> procId) THEN
    SET procUpdatedCompletely = 0;
  ELSE
    UPDATE procs p SET p.proc_name = procName, p.node_id = nodeId, p.exec_time = TRIM(execTime),
           p.proc_type = `procType#`, p.interactive = IFNULL(interactive, 0), p.terminal_id = terminalId,
           p.source_build = IFNULL(sourceBuild, 0)
     WHERE p.id = procId;
    DELETE FROM chosen_input_files WHERE proc_id = procId;
    SET v_ids = TRIM(IFNULL(ExtractValue(IFNULL(chosenIFsXml, '<a/>'), '//e/@i'), ''));
    WHILE v_ids <> '' DO
      SET v_id = SUBSTRING_INDEX(v_ids, ' ', 1);
      SET v_ids = TRIM(SUBSTRING(v_ids, CHAR_LENGTH(v_id) + 1));
      INSERT IGNORE INTO chosen_input_files (proc_id, file_id)
        SELECT procId, f.id FROM files f
         WHERE f.id = CAST(v_id AS INT) AND f.app_id = appId AND f.file_type = 'input';
    END WHILE;
    SET procUpdatedCompletely = 1;
  END IF;
END//

-- fileTransfer: delete the dependency (FT proc) and its intermediate files. Otherwise delete the
-- proc with its files, chosen input files and every dependency it is source or destination of.
-- appId (may be NULL) only restricts the delete to that app.
DROP PROCEDURE IF EXISTS DelProc//
CREATE PROCEDURE DelProc(IN procId INT, IN fileTransfer BOOLEAN, IN appId INT)
BEGIN
  IF IFNULL(fileTransfer, 0) THEN
    DELETE FROM dep_files WHERE dep_id = procId;
    DELETE FROM procs WHERE id = procId AND proc_name = 'FT' AND (appId IS NULL OR app_id = appId);
  ELSEIF EXISTS (SELECT 1 FROM procs WHERE id = procId AND (appId IS NULL OR app_id = appId)) THEN
    DELETE df FROM dep_files df JOIN procs d ON d.id = df.dep_id
     WHERE d.proc_name = 'FT' AND (d.source_proc_id = procId OR d.dest_proc_id = procId);
    DELETE FROM dep_files WHERE dest_proc_id = procId;
    DELETE FROM procs WHERE proc_name = 'FT' AND (source_proc_id = procId OR dest_proc_id = procId);
    DELETE FROM chosen_input_files WHERE proc_id = procId;
    DELETE FROM files WHERE proc_id = procId;
    DELETE FROM procs WHERE id = procId;
  END IF;
END//

DROP PROCEDURE IF EXISTS UpdateProcAction//
CREATE PROCEDURE UpdateProcAction(IN procId INT, IN procAction TINYINT UNSIGNED)
BEGIN
  UPDATE procs SET proc_action = procAction WHERE id = procId;
END//

DROP PROCEDURE IF EXISTS UpdateProcStatus//
CREATE PROCEDURE UpdateProcStatus(IN procId INT, IN status VARCHAR(50))
BEGIN
  UPDATE procs SET procs.status = status WHERE id = procId;
END//

-- RS1: distinct rows holding a proc (FTs too). RS2 by row, col: id, name, row, col, is-beginning
-- (a non-FT proc that no FT has as destination; always 0 for an FT).
DROP PROCEDURE IF EXISTS GetAppProcs//
CREATE PROCEDURE GetAppProcs(IN app_Id INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_app_procs;
  CREATE TEMPORARY TABLE tmp_app_procs (id INT, proc_name VARCHAR(13), row_num SMALLINT,
                                        col_num SMALLINT, is_begin BOOLEAN);
  INSERT INTO tmp_app_procs
    SELECT p.id, p.proc_name, p.row_num, p.col_num,
           p.proc_name <> 'FT' AND NOT EXISTS (SELECT 1 FROM procs d WHERE d.app_id = app_Id
                                               AND d.proc_name = 'FT' AND d.dest_proc_id = p.id)
      FROM procs p WHERE p.app_id = app_Id;
  SELECT DISTINCT row_num FROM tmp_app_procs ORDER BY row_num;
  SELECT id, proc_name, row_num, col_num, is_begin FROM tmp_app_procs ORDER BY row_num, col_num;
  DROP TEMPORARY TABLE tmp_app_procs;
END//

-- RS1 proc types (value, text); RS2 the app's input files (id, name); when procId <> -1 also
-- RS3 procs it depends on, RS4 procs depending on it (id, name), RS5 its intermediate files (id, name).
DROP PROCEDURE IF EXISTS GetListItems//
CREATE PROCEDURE GetListItems(IN procId INT, IN appId INT)
BEGIN
  SELECT id, name FROM proc_types ORDER BY id;
  SELECT id, file_name FROM files WHERE app_id = appId AND file_type = 'input' ORDER BY id;
  IF IFNULL(procId, -1) <> -1 THEN
    SELECT s.id, s.proc_name FROM procs d JOIN procs s ON s.id = d.source_proc_id
     WHERE d.proc_name = 'FT' AND d.dest_proc_id = procId ORDER BY s.row_num, s.col_num;
    SELECT t.id, t.proc_name FROM procs d JOIN procs t ON t.id = d.dest_proc_id
     WHERE d.proc_name = 'FT' AND d.source_proc_id = procId ORDER BY t.row_num, t.col_num;
    SELECT df.id, df.file_name FROM dep_files df JOIN procs d ON d.id = df.dep_id
     WHERE d.proc_name = 'FT' AND d.dest_proc_id = procId ORDER BY df.file_name;
  END IF;
END//

-- ===== dependencies =====

-- RS1 non-FT procs of the app at row (id, name) that can still feed a proc at row+2 (empty: no
-- dependency possible); RS2 (source id, dest id, dest name) for every source in that row and
-- every non-FT proc at row+2 the source does not feed yet.
DROP PROCEDURE IF EXISTS GetPossibleDeps//
CREATE PROCEDURE GetPossibleDeps(IN appId INT, IN `row` SMALLINT)
BEGIN
  SELECT s.id, s.proc_name FROM procs s
   WHERE s.app_id = appId AND s.row_num = `row` AND s.proc_name <> 'FT'
     AND EXISTS (SELECT 1 FROM procs d WHERE d.app_id = appId AND d.row_num = `row` + 2 AND d.proc_name <> 'FT'
                 AND NOT EXISTS (SELECT 1 FROM procs f WHERE f.proc_name = 'FT' AND f.source_proc_id = s.id AND f.dest_proc_id = d.id))
   ORDER BY s.col_num;
  SELECT s.id AS source_proc_id, d.id AS dest_proc_id, d.proc_name AS dest_proc_name
    FROM procs s JOIN procs d ON d.app_id = s.app_id
   WHERE s.app_id = appId AND s.row_num = `row` AND s.proc_name <> 'FT'
     AND d.row_num = `row` + 2 AND d.proc_name <> 'FT'
     AND NOT EXISTS (SELECT 1 FROM procs f WHERE f.proc_name = 'FT'
                     AND f.source_proc_id = s.id AND f.dest_proc_id = d.id)
   ORDER BY s.col_num, d.col_num;
END//

-- Inserts a dependency: an FT proc at (row, col) from source to dest; returns its id. It has
-- nothing to build, so it is Ready from the start and App.BuildProcs counts it ready.
DROP PROCEDURE IF EXISTS InsertFT//
CREATE PROCEDURE InsertFT(IN sourceProcId INT, IN destProcId INT, IN app_Id INT,
                          IN `row` SMALLINT, IN col SMALLINT, OUT depId INT)
BEGIN
  INSERT INTO procs (app_id, proc_name, row_num, col_num, status, proc_action, source_proc_id, dest_proc_id)
  VALUES (app_Id, 'FT', `row`, col, 'Ready', 0, sourceProcId, destProcId);
  SET depId = LAST_INSERT_ID();
END//

-- Names of the dependency's source and destination procs, and the destination's id
-- ('', '', -1 when not found).
-- The procs just before and after a proc in its app's graph (for a proc the dependencies that
-- feed it and that it feeds, for a dependency its source and its destination), then for a
-- dependency the names of the intermediate files it carries.
DROP PROCEDURE IF EXISTS GetProcDeps//
CREATE PROCEDURE GetProcDeps(IN procId INT)
BEGIN
  SELECT id FROM procs WHERE proc_name = 'FT' AND dest_proc_id = procId
  UNION ALL SELECT source_proc_id FROM procs WHERE id = procId AND proc_name = 'FT';
  SELECT id FROM procs WHERE proc_name = 'FT' AND source_proc_id = procId
  UNION ALL SELECT dest_proc_id FROM procs WHERE id = procId AND proc_name = 'FT';
  SELECT file_name FROM dep_files WHERE dep_id = procId ORDER BY id;
END//

DROP PROCEDURE IF EXISTS GetFTSourceDestProcName//
CREATE PROCEDURE GetFTSourceDestProcName(IN depId INT, OUT sourceProcName VARCHAR(13),
                                         OUT destProcName VARCHAR(13), OUT destProcId INT)
BEGIN
  DECLARE v_s VARCHAR(13) DEFAULT '';
  DECLARE v_d VARCHAR(13) DEFAULT '';
  DECLARE v_id INT DEFAULT -1;
  SELECT IFNULL(s.proc_name, ''), IFNULL(d.proc_name, ''), IFNULL(f.dest_proc_id, -1)
    INTO v_s, v_d, v_id
    FROM procs f LEFT JOIN procs s ON s.id = f.source_proc_id LEFT JOIN procs d ON d.id = f.dest_proc_id
   WHERE f.id = depId AND f.proc_name = 'FT';
  SET sourceProcName = v_s, destProcName = v_d, destProcId = v_id;
END//

-- The dependency's intermediate files.
DROP PROCEDURE IF EXISTS GetDepFiles//
CREATE PROCEDURE GetDepFiles(IN proc_Id INT)
BEGIN
  SELECT id AS Id, file_name AS File_Name, file_size AS FileSize
    FROM dep_files WHERE dep_id = proc_Id ORDER BY id;
END//

-- insertedFileId -1 when the destination already receives a file of that name (any dependency).
DROP PROCEDURE IF EXISTS InsertDepFile//
CREATE PROCEDURE InsertDepFile(IN dep_Id INT, IN destProc_Id INT, IN file_Name VARCHAR(50),
                               IN fileSize SMALLINT, OUT insertedFileId INT)
BEGIN
  IF EXISTS (SELECT 1 FROM dep_files WHERE dest_proc_id = destProc_Id AND dep_files.file_name = file_Name) THEN
    SET insertedFileId = -1;
  ELSE
    INSERT INTO dep_files (dep_id, dest_proc_id, file_name, file_size)
    VALUES (dep_Id, destProc_Id, file_Name, IFNULL(fileSize, 0));
    SET insertedFileId = LAST_INSERT_ID();
  END IF;
END//

-- updatedDepFileCompletely false (nothing changed) when the destination receives another file
-- of the new name.
DROP PROCEDURE IF EXISTS UpdateDepFile//
CREATE PROCEDURE UpdateDepFile(IN id INT, IN destProc_Id INT, IN file_Name VARCHAR(50),
                               IN fileSize SMALLINT, OUT updatedDepFileCompletely BOOLEAN)
BEGIN
  IF EXISTS (SELECT 1 FROM dep_files WHERE dest_proc_id = destProc_Id
             AND dep_files.file_name = file_Name AND dep_files.id <> id) THEN
    SET updatedDepFileCompletely = 0;
  ELSE
    UPDATE dep_files SET dep_files.file_name = file_Name, file_size = IFNULL(fileSize, 0)
     WHERE dep_files.id = id;
    SET updatedDepFileCompletely = 1;
  END IF;
END//

DROP PROCEDURE IF EXISTS DelDepFile//
CREATE PROCEDURE DelDepFile(IN id INT)
BEGIN
  DELETE FROM dep_files WHERE dep_files.id = id;
END//

-- ===== files =====

-- isProcId: five RS for the proc (source, compiled, executable, output, error files);
-- else one RS of the app's input files. Columns: id, name, size, content type.
DROP PROCEDURE IF EXISTS GetFiles//
CREATE PROCEDURE GetFiles(IN id INT, IN isProcId BOOLEAN)
BEGIN
  IF IFNULL(isProcId, 0) THEN
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.proc_id = id AND f.file_type = 'source' ORDER BY f.id;
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.proc_id = id AND f.file_type = 'compiled' ORDER BY f.id;
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.proc_id = id AND f.file_type = 'executable' ORDER BY f.id;
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.proc_id = id AND f.file_type = 'output' ORDER BY f.id;
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.proc_id = id AND f.file_type = 'error' ORDER BY f.id;
  ELSE
    SELECT f.id, f.file_name, f.file_size, f.content_type FROM files f WHERE f.app_id = id AND f.file_type = 'input' ORDER BY f.id;
  END IF;
END//

-- id is the app for 'input' files, else the proc. insertedFileId -1 when the owner already has
-- a file of that name and type.
DROP PROCEDURE IF EXISTS InsertFile//
CREATE PROCEDURE InsertFile(IN id INT, IN fileName VARCHAR(50), IN contentType VARCHAR(30),
                            IN fileType VARCHAR(10), IN fileSize INT, OUT insertedFileId INT)
BEGIN
  DECLARE v_app INT DEFAULT NULL;
  DECLARE v_proc INT DEFAULT NULL;
  IF fileType = 'input' THEN SET v_app = id; ELSE SET v_proc = id; END IF;
  IF EXISTS (SELECT 1 FROM files f WHERE f.file_name = fileName AND f.file_type = fileType
             AND (f.app_id = v_app OR f.proc_id = v_proc)) THEN
    SET insertedFileId = -1;
  ELSE
    INSERT INTO files (app_id, proc_id, file_name, content_type, file_type, file_size)
    VALUES (v_app, v_proc, fileName, IFNULL(contentType, ''), fileType, IFNULL(fileSize, 0));
    SET insertedFileId = LAST_INSERT_ID();
  END IF;
END//

-- DedipFileManager.DeleteFile: deletes one file row (and any choice of it as an input file).
DROP PROCEDURE IF EXISTS DelFile//
CREATE PROCEDURE DelFile(IN fileId INT)
BEGIN
  DELETE FROM chosen_input_files WHERE file_id = fileId;
  DELETE FROM files WHERE id = fileId;
END//

DELIMITER ;
