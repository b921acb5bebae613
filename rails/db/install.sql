-- The inventory database's schema: the tables that ETL, the Configurator and LicenseCubeRollup use.
CREATE TABLE datasources (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  name varchar(255) NOT NULL,
  db_host varchar(255),
  db_database varchar(255),
  db_use_windows_auth bit NOT NULL DEFAULT 0,
  db_username varchar(255),
  db_password varchar(255),
  exe_scan_dir varchar(255),
  exe_scan_time bigint,
  etl_schedule varchar(255),
  last_import_time datetime,
  last_sequence varchar(255))
GO
CREATE TABLE computers (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  datasource_id bigint NOT NULL,
  datasource_identifier bigint NOT NULL,
  last_seen datetime,
  last_installed_app datetime,
  last_app_tracking datetime)
GO
CREATE TABLE properties (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  name varchar(255),
  property_type_id int NOT NULL,
  requires_full_etl bit NOT NULL DEFAULT 0)
GO
CREATE TABLE computer_properties (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  computer_id bigint NOT NULL,
  property_id bigint NOT NULL,
  value varchar(max))
GO
CREATE TABLE computers_packages (
  computer_id bigint NOT NULL,
  package_id uniqueidentifier NOT NULL,
  property_id bigint)
GO
CREATE TABLE unknown_packages (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  name varchar(1024) NOT NULL,
  property_id bigint)
GO
CREATE TABLE catalog_dimension (
  package_id uniqueidentifier,
  package_name varchar(1024),
  type varchar(32))
GO
CREATE TABLE computer_app_tracking (
  computer_id bigint NOT NULL,
  exe_name varchar(255) NOT NULL,
  baseline_created_at smalldatetime,
  baseline_total_runs bigint,
  baseline_total_time bigint,
  first_used smalldatetime,
  last_used smalldatetime,
  total_runs bigint,
  total_time bigint)
GO
CREATE INDEX index_1 ON computer_app_tracking (computer_id, exe_name)
GO
CREATE TABLE computers_executables (
  computer_id bigint NOT NULL,
  executable_id uniqueidentifier NOT NULL)
GO
CREATE TABLE datasource_sites (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  datasource_id bigint NOT NULL,
  datasource_identifier bigint NOT NULL,
  name varchar(255))
GO
CREATE TABLE datasource_analyses (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  datasource_site_id bigint NOT NULL,
  datasource_identifier bigint NOT NULL,
  name varchar(255))
GO
CREATE TABLE datasource_properties (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  datasource_analysis_id bigint NOT NULL,
  property_id bigint NOT NULL,
  datasource_identifier bigint NOT NULL,
  name varchar(255))
GO
CREATE TABLE datasource_groups (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  datasource_site_id bigint NOT NULL,
  datasource_identifier bigint NOT NULL,
  static_flag bit NOT NULL DEFAULT 0,
  name varchar(255))
GO
CREATE TABLE datasource_groups_groups (
  group_id bigint NOT NULL,
  datasource_group_id bigint NOT NULL)
GO
CREATE TABLE computers_datasource_groups (
  computer_id bigint NOT NULL,
  datasource_group_id bigint NOT NULL)
GO
CREATE TABLE version_history (
  id bigint IDENTITY(1,1) PRIMARY KEY,
  name varchar(64) NOT NULL,
  version varchar(64),
  details varchar(max))
GO
CREATE TABLE app_dictionaries (
  id smallint PRIMARY KEY,
  name varchar(255),
  blessed bit NOT NULL DEFAULT 0,
  priority int)
GO
CREATE TABLE base_publishers (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  name varchar(255),
  whiteout bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE base_software_titles (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  publisher_id uniqueidentifier,
  name varchar(255),
  whiteout bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE base_software_title_versions (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  software_title_id uniqueidentifier,
  name varchar(255),
  whiteout bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE base_packages (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  software_title_version_id uniqueidentifier,
  name varchar(1024),
  whiteout bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE base_apps (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  name varchar(255),
  whiteout bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE base_app_software_title_versions (
  app_id uniqueidentifier NOT NULL,
  software_title_version_id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  whiteout bit,
  PRIMARY KEY (app_id, software_title_version_id, app_dictionary_id))
GO
CREATE TABLE base_app_executables (
  app_id uniqueidentifier NOT NULL,
  executable_id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  whiteout bit,
  PRIMARY KEY (app_id, executable_id, app_dictionary_id))
GO
CREATE TABLE base_executables (
  id uniqueidentifier NOT NULL,
  app_dictionary_id smallint NOT NULL,
  name varchar(255),
  versionmajor int,
  versionminor int,
  dont_care bit,
  PRIMARY KEY (id, app_dictionary_id))
GO
CREATE TABLE last_used_intervals (
  id bigint PRIMARY KEY,
  name varchar(64))
GO
CREATE TABLE app_dimension (
  id uniqueidentifier PRIMARY KEY,
  app_id uniqueidentifier,
  app varchar(255),
  publisher_id uniqueidentifier,
  publisher varchar(255),
  software_title_id uniqueidentifier,
  software_title varchar(255),
  software_title_version_id uniqueidentifier,
  software_title_version varchar(255))
GO
CREATE TABLE license_facts (
  computer_id bigint NOT NULL,
  app_id uniqueidentifier NOT NULL,
  total_runs bigint,
  total_time bigint,
  avg_runs_per_day float,
  avg_run_time float)
GO
