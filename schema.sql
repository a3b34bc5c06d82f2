-- The tables and columns that the e-journal page reads and writes, in their plainest form.
CREATE TABLE IF NOT EXISTS productlevel (ProductLevelID INT, ProductLevelCode VARCHAR(50), ProductLevelName VARCHAR(200));
CREATE TABLE IF NOT EXISTS ordertransaction (TransactionID INT, ComputerID INT, ShopID INT, SaleDate DATE, TransactionStatusID INT, ReceiptID INT);
CREATE TABLE IF NOT EXISTS ordertransactionfulltaxinvoice (FullTaxInvoiceID INT, FullTaxInvoiceComputerID INT, ShopID INT, InvoiceDate DATE);
CREATE TABLE IF NOT EXISTS eprintreceipttransactiondetail (TransactionID INT, ComputerID INT, ShopID INT, SaleDate DATE, ReceiptDocType INT);
CREATE TABLE IF NOT EXISTS eprintfulltaxinvoicedetail (FullTaxInvoiceID INT, FullTaxInvoiceComputerID INT, ShopID INT, InvoiceDate DATE);
CREATE TABLE IF NOT EXISTS eprintreceiptdetail (TransactionID INT, ComputerID INT, PrintReceiptType INT, PrintNo INT, LineOrder INT,
    LeftText VARCHAR(255), CenterText VARCHAR(255), RightText VARCHAR(255), LineType INT, FontType INT);
CREATE TABLE IF NOT EXISTS eprintreceiptdetailfonttype (TransactionID INT, ComputerID INT, PrintReceiptType INT, FontType INT, FontName VARCHAR(100));
CREATE TABLE IF NOT EXISTS historyofcreateejournal (ShopID INT, SaleDate DATE, Description VARCHAR(255), StartGenerateTime DATETIME, EndGenerateTime DATETIME,
    GenStatus INT, CreateDate DATETIME, CreateBy INT, UpdateDate DATETIME, UpdateBy INT, Deleted TINYINT);
