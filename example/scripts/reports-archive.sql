-- Versions moved into the archive tables of the business bill.
INSERT INTO T_APM_AORDERBK (FID, FFORMID, FOBJID, FBILLNO, FOPERATETYPE, FData, FCREATEID, FCREATEDATE, FUPDATESTATUS)
    VALUES (0, 'DEMO_Order', '1001', 'SO-1', 1, '{}', 16394, datetime('now', 'localtime', '-40 days'), '1'),
           (-1, 'DEMO_Order', '1002', 'SO-2', 1, '{}', 16394, datetime('now', 'localtime', '-40 days'), '1');
INSERT INTO T_APM_BORDERBK (FID, FBATCHID, FOBJID, FFIELDKEY, FOLDDISPVAL, FDISPVAL, FOPERATETYPE, FENTITYOPERATETYPE, FCREATEID, FCREATEDATE)
    VALUES (9, 0, '1001', 'FBillNo', '', 'SO-1', 1, 1, 16394, datetime('now', 'localtime', '-40 days')),
           (8, -1, '1002', 'FBillNo', '', 'SO-2', 1, 1, 16394, datetime('now', 'localtime', '-40 days'));
