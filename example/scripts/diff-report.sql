-- The versions of diff.sql made recent, and a version of another bill.
UPDATE T_APM_ADEMO SET FCREATEDATE = datetime('now', 'localtime', '-2 days', '+' || FID || ' hours');
INSERT INTO T_APM_ADEMO (FID, FFORMID, FOBJID, FBILLNO, FOPERATETYPE, FCREATEID, FUPDATESTATUS, FData)
    VALUES (3, 'DEMO_Order', '1002', 'SO-2', 1, 16394, '0', '{"Id":1002,"BillNo":"SO-2"}');
