-- Example data for the README's requests: load it with sqlite3 into the service's database
-- after the service has started once (it creates the tables). Amounts are in piasters.
INSERT INTO WalletAccount (Id, AccountNumber, AccountName, IsParent) VALUES
  (1, 'W-1001', 'Cairo Coffee', 1), (2, 'W-1002', 'Giza Books', 1), (3, 'W-1003', 'Luxor Tours', 1);
INSERT INTO Merchant (MerchantRefId, MerchantId, MerchantName, BankId, WalletAccountId, AggregatorId, ParentMerchantRefId, IsActive, IsSVAAccount, IsPresentment, MDR) VALUES
  (1, 1001, 'Cairo Coffee', 1, 1, NULL, NULL, 1, 0, 0, 1.5),
  (2, 1002, 'Giza Books', 1, 2, NULL, NULL, 1, 0, 0, 1),
  (3, 1003, 'Luxor Tours', 1, 3, NULL, NULL, 1, 0, 1, 0);
INSERT INTO Terminal (NodeId, TerminalId, Name, WalletAccountId, SID, Token) VALUES
  (1, 2001, 'Cairo Coffee QR', 1, 'SID-2001', 'TOKEN-2001'),
  (2, 2002, 'Giza Books QR', 2, 'SID-2002', 'TOKEN-2002'),
  (3, 2003, 'Luxor Tours QR', 3, 'SID-2003', 'TOKEN-2003');
INSERT INTO TerminalMerchant (Id, NodeId, MerchantRefId, MerchantBranchId) VALUES (1, 1, 1, NULL), (2, 2, 2, NULL), (3, 3, 3, NULL);
INSERT INTO MerchantChannel (Id, MerchantRefId, NotifyURL, NotifySecretKey) VALUES (1, 1, 'http://127.0.0.1:5090/Notify/merchant1001', NULL);
INSERT INTO UserProfile (UserId, UserName, MerchantRefId, TerminalNodeId, FBToken, Lang) VALUES
  (1, 'cairo.coffee', 1, NULL, 'fb-token-1001', 'En'),
  (2, 'giza.books', 2, NULL, 'fb-token-1002', 'Ar');
-- password of cairo.coffee: Coffee@2026 (PBKDF2-SHA256, see stubs/WebMatrix)
INSERT INTO webpages_Membership (UserId, Password) VALUES (1, 'AQIDBAUGBwgJCgsMDQ4PEH346ZWE1+tGUswquTzk21KCn/teNslg8UlOsSsh0VMU');
INSERT INTO ShadowBalance (Id, MerchantRefId, CurrencyId, Balance, BalanceLimit, TransactionLimit) VALUES
  (1, 1, 818, 100000, 1000000, 500000), (2, 2, 818, 100000, 1000000, 500000);
INSERT INTO QROrder (Id, OrderId, MerchantReference, OrderSource, TransactionId, PWMSTxnId, AdditionalDataField, Validity, MerchantRefId, TerminalNodeId) VALUES
  (1, '7001', 'INV-7001', 1, NULL, 9001, NULL, 0, 1, 1),
  (2, '7002', 'INV-7002', 1, NULL, 9002, NULL, 0, 1, 1),
  (3, 'PO-7003', 'INV-7003', 1, NULL, 9003, NULL, 0, 1, 1);
INSERT INTO ConfParameter (Id, Name, Value, BankId) VALUES (100, 'BankEmail', 'settlement@bank1.example', 1);
