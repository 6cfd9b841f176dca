-- Starting database; the build turns it into IMODATA.baslangic.db beside the program, and
-- Veritabani.BaglantiAc copies that on first use. Bolge stays empty so that the first-time region
-- setup (IlkKurulum) names the region and its coefficients. The figures are plain sample values.
PRAGMA journal_mode=DELETE;
CREATE TABLE Sinif(Id INTEGER PRIMARY KEY, Ad TEXT NOT NULL, Katsayi REAL);
CREATE TABLE Grup(Ad TEXT PRIMARY KEY);
CREATE TABLE Maliyet(Sinif INTEGER NOT NULL, Grup TEXT NOT NULL, Tutar REAL, UNIQUE(Sinif,Grup));
CREATE TABLE MaliyetSinif(Id INTEGER PRIMARY KEY);
CREATE TABLE Bolge(Ad TEXT PRIMARY KEY, K1 REAL, K2 REAL, K3 REAL, K4 REAL, K5 REAL);
CREATE TABLE Oran(Alan REAL PRIMARY KEY, K1 REAL, K2 REAL, K3 REAL, K4 REAL, K5 REAL);
CREATE TABLE Hizmet(Ad TEXT PRIMARY KEY, Katsayi REAL);
CREATE TABLE Yineleme(Miktar INTEGER PRIMARY KEY, Katsayi REAL);
CREATE TABLE Ayar(Id INTEGER PRIMARY KEY, Bolge TEXT, Hizmet TEXT, Sinif INTEGER, MHO REAL, KDV REAL,
    Basamak INTEGER, Dekont REAL, VarsayilanGrup TEXT NOT NULL DEFAULT '1A');
INSERT INTO Sinif VALUES(1,'I. Sınıf Yapılar',1),(2,'II. Sınıf Yapılar',1),(3,'III. Sınıf Yapılar',1),
    (4,'IV. Sınıf Yapılar',1),(5,'V. Sınıf Yapılar',1);
INSERT INTO Grup VALUES('A'),('B'),('C'),('D');
INSERT INTO Maliyet VALUES(1,'A',2100),(1,'B',3050),(1,'C',NULL),(1,'D',NULL),
    (2,'A',10600),(2,'B',16000),(2,'C',17400),(2,'D',NULL),
    (3,'A',19700),(3,'B',21300),(3,'C',NULL),(3,'D',NULL),
    (4,'A',21500),(4,'B',26500),(4,'C',31000),(4,'D',NULL),
    (5,'A',32000),(5,'B',36000),(5,'C',40000),(5,'D',45000);
INSERT INTO MaliyetSinif VALUES(1),(2),(3),(4),(5);
INSERT INTO Oran VALUES(100,6.00,7.20,8.40,9.60,10.80),(500,5.00,6.00,7.00,8.00,9.00),
    (1000,4.20,5.00,5.80,6.60,7.40),(5000,3.40,4.00,4.60,5.20,5.80),(20000,2.60,3.00,3.40,3.80,4.20);
INSERT INTO Hizmet VALUES('Statik proje',0.35),('Tesisat projesi',0.20),('Zemin etüdü',0.10);
INSERT INTO Yineleme VALUES(1,1.0),(2,0.8),(5,0.6),(10,0.5);
INSERT INTO Ayar VALUES(1,NULL,'Statik proje',2,1.0,20,2,5,'1A');
