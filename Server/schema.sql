-- Таблицы одного домена: CREATE DATABASE <домен> CHARACTER SET utf8mb4; затем этот файл в эту базу.
SET NAMES utf8mb4;

CREATE TABLE system_type (
  id_type INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL UNIQUE,
  hash VARCHAR(900) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,
  KEY (hash)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE system_property (
  id_property INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL UNIQUE,
  value_table VARCHAR(16) NOT NULL,
  dotnet_type VARCHAR(255) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE system_field (
  id_type INT UNSIGNED NOT NULL,
  id_property INT UNSIGNED NOT NULL,
  is_readonly BOOLEAN NULL,
  autoincrement_last_value INT UNSIGNED NULL,
  default_value_template TEXT NULL,
  PRIMARY KEY (id_type, id_property),
  FOREIGN KEY (id_type) REFERENCES system_type (id_type) ON DELETE CASCADE,
  FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE system_user (
  login VARCHAR(255) NOT NULL PRIMARY KEY,
  password CHAR(32) CHARACTER SET ascii NOT NULL,
  permissions_data TINYINT NOT NULL,
  permissions_config TINYINT NOT NULL,
  allowed_ip VARCHAR(255) NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE data_object (
  id_object INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  id_parent INT UNSIGNED NULL,
  id_type INT UNSIGNED NOT NULL,
  hash VARCHAR(900) CHARACTER SET ascii COLLATE ascii_bin NOT NULL,
  KEY (hash)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE config_object LIKE data_object;

-- Значения свойств, по таблице на вид значения: <раздел>_<system_property.value_table>
CREATE TABLE data_string (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value TEXT NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES data_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE data_int (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value BIGINT NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES data_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE data_double (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value DOUBLE NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES data_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE data_datetime (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value DATETIME NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES data_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE config_string (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value TEXT NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES config_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE config_int (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value BIGINT NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES config_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE config_double (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value DOUBLE NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES config_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;
CREATE TABLE config_datetime (id_object INT UNSIGNED NOT NULL, id_property INT UNSIGNED NOT NULL, value DATETIME NULL, PRIMARY KEY (id_object, id_property),
  FOREIGN KEY (id_object) REFERENCES config_object (id_object) ON DELETE CASCADE, FOREIGN KEY (id_property) REFERENCES system_property (id_property) ON DELETE CASCADE) DEFAULT CHARSET=utf8mb4;

-- Конфигурация Базовая: типы и свойства, в которые BaseDataClient пишет платежи и переводы
INSERT INTO system_type (name, hash) VALUES
  ('Контрагент', 'Kntrg'),
  ('ВнутреннийПеревод', 'VnPer'),
  ('ОперацияБухгалтерскийИНалоговыйУчет', 'OpBNU'),
  ('ПриходныйКассовыйОрдер', 'PrKOr'),
  ('РасходныйКассовыйОрдер', 'RsKOr'),
  ('ПлатежноеПоручениеВходящее', 'PPVho'),
  ('ПлатежноеПоручениеИсходящее', 'PPIsh'),
  ('ЦифровойПлатеж', 'CfPlt');

INSERT INTO system_property (name, value_table, dotnet_type) VALUES
  ('ДатаСоздания', 'datetime', 'System.DateTime'),
  ('НазваниеСчета', 'string', 'System.String'),
  ('СсылкаНаОрганизацию', 'int', 'System.UInt32'),
  ('СтатусПлатежа', 'string', 'System.String'),
  ('ДатаПлатежа', 'datetime', 'System.DateTime'),
  ('СсылкаНаКонтрагента', 'int', 'System.UInt32'),
  ('СсылкаНаДоговор', 'int', 'System.UInt32'),
  ('СсылкаНаПлатеж', 'int', 'System.UInt32'),
  ('СтатьяДвиженияДенежныхСредств', 'string', 'System.String'),
  ('Название', 'string', 'System.String'),
  ('СуммаПлатежа', 'double', 'System.Double'),
  ('СуммаПриход', 'double', 'System.Double'),
  ('СуммаРасход', 'double', 'System.Double'),
  ('НаправлениеПлатежа', 'string', 'System.String'),
  ('СпособОплаты', 'string', 'System.String'),
  ('СуммаОстатокНаСчете', 'double', 'System.Double'),
  ('РедакторОбъекта', 'string', 'System.String'),
  ('СтавкаНдс', 'string', 'System.String'),
  ('СуммаНдс', 'double', 'System.Double'),
  ('ОтражатьВНалоговомУчете', 'int', 'System.Boolean');
