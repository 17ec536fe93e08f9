-- WebDedip database (MariaDB). Load into an existing database: mysql dedip < schema.sql
-- Safe to run again: tables are created only when missing and seed rows are INSERT IGNOREd,
-- so existing data is kept. Character set/collation come from the database default.

CREATE TABLE IF NOT EXISTS users (
  id          INT AUTO_INCREMENT PRIMARY KEY,
  user_name   VARCHAR(8)  NOT NULL UNIQUE,
  pwd         VARCHAR(10) NOT NULL,
  logged_in   BOOLEAN     NOT NULL DEFAULT 0,
  login_time  DATETIME    NULL,
  logout_time DATETIME    NULL,
  ip_address  VARCHAR(15) NULL
) ENGINE=InnoDB;

-- Agents (nodes) that build and run procs. data_folder: the agent's data folder, used by the
-- server to work out where another agent keeps a proc's files (NULL: not known).
CREATE TABLE IF NOT EXISTS agents (
  id          INT PRIMARY KEY,
  name        VARCHAR(50)  NOT NULL,
  url         VARCHAR(255) NOT NULL,
  data_folder VARCHAR(260) NULL
) ENGINE=InnoDB;

CREATE TABLE IF NOT EXISTS proc_types (
  id   INT PRIMARY KEY,
  name VARCHAR(50) NOT NULL
) ENGINE=InnoDB;

-- app_action: App.AppActions (0 NONE, 1 COMPLETED, 2 TRANSFER_INPUT_FILES_TO_AGENTS, 3 BUILD_APP_PROCS)
CREATE TABLE IF NOT EXISTS apps (
  id              INT AUTO_INCREMENT PRIMARY KEY,
  owner_id        INT          NOT NULL,
  app_name        VARCHAR(15)  NOT NULL,
  description     VARCHAR(200) NOT NULL DEFAULT '',
  samd            BOOLEAN      NOT NULL DEFAULT 0,
  counter         INT          NOT NULL DEFAULT 0,
  status          VARCHAR(50)  NOT NULL DEFAULT 'Raw',
  app_action      TINYINT UNSIGNED NOT NULL DEFAULT 0,
  btn_matrix_rows TINYINT UNSIGNED NOT NULL DEFAULT 0,
  UNIQUE KEY uq_apps_owner_name (owner_id, app_name),
  FOREIGN KEY (owner_id) REFERENCES users(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Procs of an app, placed on the button matrix (even rows: processes, odd rows: dependencies).
-- A dependency is a proc named 'FT' (file transfer) with source_proc_id/dest_proc_id set;
-- its node/exec/flag columns are unused. node_id refers to agents.id (no FK, agents may change).
CREATE TABLE IF NOT EXISTS procs (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  app_id         INT         NOT NULL,
  proc_name      VARCHAR(13) NOT NULL,
  row_num        SMALLINT    NOT NULL,
  col_num        SMALLINT    NOT NULL,
  node_id        INT         NULL,
  exec_time      VARCHAR(8)  NULL,
  proc_type      SMALLINT    NULL,
  interactive    BOOLEAN     NOT NULL DEFAULT 0,
  terminal_id    VARCHAR(10) NULL,
  source_build   BOOLEAN     NOT NULL DEFAULT 0,
  status         VARCHAR(50) NOT NULL DEFAULT 'Raw',
  proc_action    TINYINT UNSIGNED NOT NULL DEFAULT 0,
  source_proc_id INT         NULL,
  dest_proc_id   INT         NULL,
  KEY ix_procs_app (app_id, row_num, col_num),
  FOREIGN KEY (app_id) REFERENCES apps(id) ON DELETE CASCADE,
  FOREIGN KEY (source_proc_id) REFERENCES procs(id) ON DELETE CASCADE,
  FOREIGN KEY (dest_proc_id) REFERENCES procs(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Uploaded/produced files: 'input' files belong to an app (app_id), the others
-- ('source','executable','compiled','output','error') to a proc (proc_id).
-- Contents are kept outside the database, keyed by id.
CREATE TABLE IF NOT EXISTS files (
  id           INT AUTO_INCREMENT PRIMARY KEY,
  app_id       INT         NULL,
  proc_id      INT         NULL,
  file_name    VARCHAR(50) NOT NULL,
  content_type VARCHAR(30) NOT NULL DEFAULT '',
  file_type    VARCHAR(10) NOT NULL,
  file_size    INT         NOT NULL DEFAULT 0,
  KEY ix_files_app (app_id, file_type),
  KEY ix_files_proc (proc_id, file_type),
  FOREIGN KEY (app_id) REFERENCES apps(id) ON DELETE CASCADE,
  FOREIGN KEY (proc_id) REFERENCES procs(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Intermediate files a dependency (FT proc dep_id) transfers to its destination proc.
CREATE TABLE IF NOT EXISTS dep_files (
  id           INT AUTO_INCREMENT PRIMARY KEY,
  dep_id       INT         NOT NULL,
  dest_proc_id INT         NOT NULL,
  file_name    VARCHAR(50) NOT NULL,
  file_size    SMALLINT    NOT NULL DEFAULT 0,
  KEY ix_dep_files_dest (dest_proc_id, file_name),
  FOREIGN KEY (dep_id) REFERENCES procs(id) ON DELETE CASCADE,
  FOREIGN KEY (dest_proc_id) REFERENCES procs(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Input files (of its app) a proc has chosen.
CREATE TABLE IF NOT EXISTS chosen_input_files (
  proc_id INT NOT NULL,
  file_id INT NOT NULL,
  PRIMARY KEY (proc_id, file_id),
  FOREIGN KEY (proc_id) REFERENCES procs(id) ON DELETE CASCADE,
  FOREIGN KEY (file_id) REFERENCES files(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Agents still to be sent an app's input files during a build.
CREATE TABLE IF NOT EXISTS input_file_targets (
  app_id   INT NOT NULL,
  agent_id INT NOT NULL,
  PRIMARY KEY (app_id, agent_id),
  FOREIGN KEY (app_id) REFERENCES apps(id) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Seed rows
INSERT IGNORE INTO users (id, user_name, pwd) VALUES (1, 'alice', 'alice1'), (2, 'bob', 'bob1');
INSERT IGNORE INTO agents (id, name, url, data_folder) VALUES
  (1, 'Agent1', 'http://127.0.0.1/DedipAgent1/DedipAgentWebService.asmx', NULL);
INSERT IGNORE INTO proc_types (id, name) VALUES
  (1, 'Console'), (2, 'Windows GUI'), (3, 'Batch script');
