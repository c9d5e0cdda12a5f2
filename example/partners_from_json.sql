-- Reads the GraphQL reply handed in as json and returns one row a partner.
DROP PROCEDURE IF EXISTS partners_from_json;
CREATE PROCEDURE partners_from_json(IN json LONGTEXT)
  SELECT p.nr, p.name, p.city
  FROM JSON_TABLE(json, '$.data.partners[*]'
    COLUMNS (nr VARCHAR(20) PATH '$.nr', name VARCHAR(100) PATH '$.name', city VARCHAR(100) PATH '$.city')) AS p;
