-- Stand-in, not part of the product: the tables of the hosts that the KJA service reads, in database kja.
-- Schema kj stands in for the KJ mine-monitoring system's database (a device network that writes its
-- real-time table); users and tests write readings into kj.RealTimeData. Schema msrp stands in for the
-- MSRP main/SDE database (work faces, their sensor bindings, tunnel advance). A few sample rows.

CREATE SCHEMA kj AUTHORIZATION kja;
CREATE SCHEMA msrp AUTHORIZATION kja;

-- KJ: real-time values (numbers, or 开/停 for switches) and the sensor definitions of group G01, mine M01
CREATE TABLE kj.RealTimeData (Point varchar(50) NOT NULL PRIMARY KEY, Value varchar(50), ValueTime timestamp);
CREATE TABLE kj.G01M01SensorDefine (Point varchar(50) NOT NULL PRIMARY KEY, Address varchar(50), TypeName varchar(50),
    Unit varchar(20), RangeMax float, PowerOffValue float, PowerOffLow float, PowerOnLow float, AlarmValue float,
    PowerOnValue float, AlarmLow float, Location varchar(50));
CREATE VIEW kj.SensorDefine AS SELECT * FROM kj.G01M01SensorDefine;

INSERT INTO kj.G01M01SensorDefine VALUES
    ('001A01', '1-1', '甲烷', '%CH4', 4, 1.5, 0, 0, 1.0, 1.0, 0, '1101回风巷'),
    ('001A02', '1-2', '甲烷', '%CH4', 4, 1.5, 0, 0, 1.0, 1.0, 0, '1101工作面'),
    ('001D01', '1-3', '局扇开停', '', 1, 0, 0, 0, 0, 0, 0, '1101局扇');

-- MSRP: work faces (State=0 and FaceType=0 is active), their detection channel (CH4Sensor1Code),
-- second gas sensor and fan switch, and the advance log
CREATE TABLE msrp.WFP_WorkFaceInfo (FaceID varchar(50) NOT NULL PRIMARY KEY, FaceName varchar(100), MineCode varchar(20),
    State int, FaceType int);
CREATE TABLE msrp.WFP_WFSensorRelatingInfo (FaceID varchar(50) NOT NULL, CH4Sensor1Code varchar(50),
    CH4Sensor2Code varchar(50), PartWindEquSensorCode varchar(50));
CREATE TABLE msrp.TunDugLogInfo (DugFaceID varchar(50) NOT NULL, DugDate float);

INSERT INTO msrp.WFP_WorkFaceInfo VALUES ('F1101', '1101掘进工作面', 'M01', 0, 0), ('F1102', '1102回采工作面', 'M01', 1, 0);
INSERT INTO msrp.WFP_WFSensorRelatingInfo VALUES ('F1101', '001A02', '001A01', '001D01');
INSERT INTO msrp.TunDugLogInfo VALUES ('F1101', 2.4);
