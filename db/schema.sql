-- Tables the working jobs read and write, in their plainest form.

CREATE TABLE IF NOT EXISTS to_3rdparty (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  statement TEXT,
  result_2 TEXT
);
