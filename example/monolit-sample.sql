-- Sample rows of a Monolit database for the host example: a goods group tree with one ware, a
-- supplier company, the exchange tables' supplier and store mapping, and one incoming invoice.
-- Put them into the SQL Server stand-in's SQLite file with: sqlite3 monolit.db < example/monolit-sample.sql
-- (datetimes as the stand-in keeps them: yyyy-MM-dd HH:mm:ss.fff)
INSERT INTO Tree VALUES ('01', NULL, 'Продукты', 'WareTree', 'WareTree', '1');
INSERT INTO Tree VALUES ('0101', '01', 'Молочные продукты', 'WareTree', 'WareTree', '2');
INSERT INTO Unit VALUES ('U1', 'уп');
INSERT INTO Ware VALUES ('W1', 'U1', 'Молоко 3,2%, 1 л', 'U1', 'Молоко', 'Ware', 'Молоко 3,2%', 'Milk 3.2%');
INSERT INTO TreeElement VALUES ('2', 'W1');
INSERT INTO ClassUpdateLog VALUES ('W1', 1, '2026-01-10 08:00:00.000', 'WareTree', 'WareTree', '0101');
INSERT INTO Address VALUES ('A1', 'Санкт-Петербург, Невский пр., 1');
INSERT INTO Company VALUES ('C1', 'Поставка по вторникам', 'ООО Молочник', 'milk@example.org', NULL, 'M1', '+7 812 000-00-00', '7800000000', '780001001', 'A1');
INSERT INTO ClassUpdateLog VALUES ('C1', 1, '2026-01-10 08:00:00.000', 'CompanyTree', 'CompanyType', '02');
INSERT INTO BraratroAllowedSuppliers VALUES ('SUP1', 'C1');
INSERT INTO BraratroStoreMapping VALUES ('REST1', 'R1', 'Основной склад');
INSERT INTO BraratroDocumentHeader VALUES (1, '2026-01-12 00:00:00.000', 'N-1', '1', 0, '0', '2026-01-12 10:00:00.000', 'REST1', 'C1', 200, 20, 0);
INSERT INTO BraratroDocumentLines VALUES (1, 'N-1', '2026-01-12 10:00:00.000', 20, 2, 'уп', 100, 'W1', 'Молоко 3,2%');
