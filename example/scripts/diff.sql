-- Log tables of the business bill DEMO_Order with two versions of bill 1001: a head change (date), a base data
-- change (creator), a multi-language change (note), a picture change (not monitored), entry row 12 changed with
-- its sub-entry row 121, row 13 deleted and row 14 added. The diff table has the layout of an older version,
-- without FENTITYOPERATETYPE, and holds the rows that version stored for batch 2, one of them only a change of case.
DELETE FROM T_APM_DATAMONITORMAP WHERE FFORMID = 'DEMO_Order';
INSERT INTO T_APM_DATAMONITORMAP (FFORMID, FWHOLETABLENAME, FDIFFTABLENAME, FENABLED) VALUES ('DEMO_Order', 'T_APM_ADEMO', 'T_APM_BDEMO', '1');
DELETE FROM T_APM_MONITORSET WHERE FOBJECTTYPE = 'DEMO_Order';
DROP TABLE IF EXISTS T_APM_ADEMO; DROP TABLE IF EXISTS T_APM_BDEMO;
CREATE TABLE T_APM_ADEMO (FID BIGINT NOT NULL, FFORMID VARCHAR(40), FOBJID VARCHAR(40), FBILLNO VARCHAR(100), FOPERATETYPE INT, FData NCLOB NULL,
    FCREATEID INT, FCREATEDATE DATETIME DEFAULT (datetime('now','localtime')), FUPDATESTATUS CHAR(1) DEFAULT '0', FUPDATEDATE DATETIME);
CREATE TABLE T_APM_BDEMO (FID BIGINT NOT NULL, FBATCHID BIGINT NOT NULL, FOBJID VARCHAR(40), FFIELDKEY VARCHAR(50), FOLDVAL NVARCHAR(500),
    FOLDDISPVAL NVARCHAR(500), FVAL NVARCHAR(500), FDISPVAL NVARCHAR(500), FENTITYORDER INT, FPARENTID VARCHAR(40), FENTITYID VARCHAR(40),
    FOPERATETYPE INT, FCREATEID INT, FCREATEDATE DATETIME DEFAULT (datetime('now','localtime')));
INSERT OR REPLACE INTO T_SEC_USER (FUSERID, FNAME) VALUES (100, '张三');
DELETE FROM T_DEMO_ORDER WHERE FID = 1001; DELETE FROM T_DEMO_ORDERENTRY WHERE FID = 1001; DELETE FROM T_DEMO_ORDERSUBENTRY WHERE FENTRYID IN (11, 12, 13, 14);
INSERT INTO T_DEMO_ORDER (FID, FBILLNO, FDATE, FCREATORID, FDESCRIPTION, FDOCUMENTSTATUS) VALUES (1001, 'SO-1', '2026-01-05 00:00:00', 100, '加急', 'A');
INSERT INTO T_DEMO_ORDERENTRY (FENTRYID, FID, FSEQ, FMATERIALNAME, FQTY) VALUES (11, 1001, 1, 'bolt', 10), (12, 1001, 2, 'nut', 5), (14, 1001, 3, 'gasket', 2);
INSERT INTO T_DEMO_ORDERSUBENTRY (FDETAILID, FENTRYID, FSEQ, FREMARK) VALUES (121, 12, 1, 'steel');
INSERT INTO T_APM_ADEMO (FID, FFORMID, FOBJID, FBILLNO, FOPERATETYPE, FCREATEID, FCREATEDATE, FUPDATESTATUS, FData) VALUES
 (1, 'DEMO_Order', '1001', 'SO-1', 1, 16394, '2026-01-01 10:00:00', '0',
  '{"Id":1001,"BillNo":"SO-1","Date":"2026-01-01 00:00:00","CreatorId_Id":16394,"CreatorId":{"Id":16394,"Name":"administrator"},"Description":[{"Key":2052,"Value":"首单"}],"Image":"a.png","DocumentStatus":"A","Entry":[{"Id":11,"Seq":1,"MaterialName":"bolt","Qty":10,"SubEntry":[]},{"Id":12,"Seq":2,"MaterialName":"screw","Qty":5,"SubEntry":[{"Id":121,"Seq":1,"Remark":"iron"}]},{"Id":13,"Seq":3,"MaterialName":"washer","Qty":1,"SubEntry":[]}]}'),
 (2, 'DEMO_Order', '1001', 'SO-1', 3, 100, '2026-01-02 09:30:00', '1',
  '{"Id":1001,"BillNo":"SO-1","Date":"2026-01-05 00:00:00","CreatorId_Id":100,"CreatorId":{"Id":100,"Name":"张三"},"Description":[{"Key":2052,"Value":"加急"}],"Image":"b.png","DocumentStatus":"A","Entry":[{"Id":11,"Seq":1,"MaterialName":"bolt","Qty":10,"SubEntry":[]},{"Id":12,"Seq":2,"MaterialName":"nut","Qty":5,"SubEntry":[{"Id":121,"Seq":1,"Remark":"steel"}]},{"Id":14,"Seq":3,"MaterialName":"gasket","Qty":2,"SubEntry":[]}]}');
INSERT INTO T_APM_BDEMO (FID, FBATCHID, FOBJID, FFIELDKEY, FOLDVAL, FOLDDISPVAL, FVAL, FDISPVAL, FENTITYORDER, FPARENTID, FENTITYID, FOPERATETYPE, FCREATEID, FCREATEDATE) VALUES
 (4, 2, '1001', 'FMaterialName', 'Bolt', 'Bolt', 'bolt', 'bolt', 1, NULL, '11', 3, 100, '2026-01-02 09:30:00'),
 (1, 2, '1001', 'FDescription', '[{"Key":2052,"Value":"首单"}]', '[{"Key":2052,"Value":"首单"}]', '[{"Key":2052,"Value":"加急"}]', '[{"Key":2052,"Value":"加急"}]', 0, NULL, NULL, 3, 100, '2026-01-02 09:30:00'),
 (2, 2, '1001', 'FMaterialName', 'screw', 'screw', 'nut', 'nut', 2, NULL, '12', 3, 100, '2026-01-02 09:30:00'),
 (3, 2, '1001', 'FRemark', 'iron', 'iron', 'steel', 'steel', 1, '12', '121', 3, 100, '2026-01-02 09:30:00');
