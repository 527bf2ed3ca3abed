-- Stand-in for a Busy company's data: Busy's tables with only the columns that BusyLedgerCreate and
-- BusyBillByBillDataFetch read, and a small sample company. Make the company file with sqlite3 (README).

CREATE TABLE Company (PrintName TEXT, GSTNO TEXT, Address1 TEXT, Address2 TEXT, Email TEXT, TelNo TEXT);
-- MasterType 1 is a group, 2 an account; ParentGrp is the account's group
CREATE TABLE Master1 (Code INTEGER PRIMARY KEY, Name TEXT, ParentGrp INTEGER, MasterType INTEGER);
CREATE TABLE MasterAddressInfo (MasterCode INTEGER, WhatsAppNo TEXT);
-- D1 is the account's opening balance, debit positive
CREATE TABLE Folio1 (MasterCode INTEGER, D1 REAL);
-- One row a voucher line of an account
CREATE TABLE Tran2 (MasterCode1 INTEGER, Value1 REAL);
-- Bill-by-bill references: Method 1 a new reference (Value1 < 0), Method 2 a payment against RefCode
CREATE TABLE Tran3 (MasterCode1 INTEGER, Date TEXT, VchType INTEGER, No TEXT, Value1 REAL, DueDate TEXT, RefCode INTEGER, Method INTEGER, RecType INTEGER);

INSERT INTO Company VALUES ('Green Leaf Nursery', '27ABCDE1234F1Z5', 'Plot 12, Market Yard', 'Pune 411037', 'accounts@greenleaf.example', '020-24260000');

INSERT INTO Master1 VALUES (116, 'Sundry Debtors', NULL, 1);
INSERT INTO Master1 VALUES (201, 'Shree Ganesh Plants', 116, 2);
INSERT INTO Master1 VALUES (202, 'Patil Agro Traders', 116, 2);
INSERT INTO Master1 VALUES (203, 'Walk-in Customer', 116, 2);

INSERT INTO MasterAddressInfo VALUES (201, '919800000001');
INSERT INTO MasterAddressInfo VALUES (202, '919800000002');
INSERT INTO MasterAddressInfo VALUES (203, '');

INSERT INTO Folio1 VALUES (201, 1500);
INSERT INTO Folio1 VALUES (202, -2000);
INSERT INTO Folio1 VALUES (203, 0);

INSERT INTO Tran2 VALUES (201, 12000);
INSERT INTO Tran2 VALUES (201, -4000);
INSERT INTO Tran2 VALUES (202, 500);
INSERT INTO Tran2 VALUES (203, 300);

-- 201: opening bill due long ago, and a sale part paid; 202: a sale paid in full
INSERT INTO Tran3 VALUES (201, '2025-04-01', 1, ' 1', -1500, '2025-05-01', 1, 1, 1);
INSERT INTO Tran3 VALUES (201, '2025-06-10', 9, ' 15', -12000, '2099-06-10', 2, 1, 1);
INSERT INTO Tran3 VALUES (201, '2025-07-01', 19, ' 7', 4000, '2025-07-01', 2, 2, 1);
INSERT INTO Tran3 VALUES (202, '2025-06-12', 9, ' 16', -500, '2025-07-12', 3, 1, 1);
INSERT INTO Tran3 VALUES (202, '2025-06-20', 19, ' 8', 500, '2025-06-20', 3, 2, 1);
