-- Seed of the SQL Server stand-in for the example (SQLite dialect)
CREATE TABLE Articoli (ID BIGINT PRIMARY KEY, Codice NVARCHAR(20) NOT NULL, Descrizione NVARCHAR(100), TimeStampCol ROWVERSION);
INSERT INTO Articoli (ID, Codice, Descrizione, TimeStampCol) VALUES
	(1, 'VITE-M4', 'Vite M4 x 20', x'00000000000007D1'),
	(2, 'DADO-M4', 'Dado M4', x'00000000000007D2'),
	(3, 'RONDELLA-4', 'Rondella piana 4 mm', x'00000000000007D3'),
	(4, 'VITE-M6', 'Vite M6 x 30', x'00000000000007D4'),
	(5, 'DADO-M6', 'Dado M6', x'00000000000007D5');
