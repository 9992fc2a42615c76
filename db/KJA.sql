-- KJA数据库：公共表、本服务矿组（G01 M01，见App.config）的组表和初始数据
-- T-SQL，可在SQL Server上运行，也可经stubs/下的PostgreSQL设置后运行。
-- 传感器表（RecentData、HistoryData、OperLog）在第一次发现KJ传感器时按TableDefine建立。
-- "IsNull" is quoted: it is a keyword in PostgreSQL; SQL Server takes the quoted name too.

CREATE TABLE dbo.SystemParameter (MineCode varchar(20) NOT NULL, GroupCode varchar(20) NOT NULL,
    CheckInterv int, CheckTime varchar(10), RealDataInterv int, SampleInterv int, KJType int);
CREATE TABLE dbo.CannonFlagParameter (MineCode varchar(20) NOT NULL, GroupCode varchar(20) NOT NULL,
    TopPntFlag float, StartFlagTimeInterv int, StartFlagStrength float, EndFlagStrength float, EndFlagTimeInterv int);
CREATE TABLE dbo.UserCannonPlanning (PlanningID int NOT NULL PRIMARY KEY, WKFaceID varchar(50), UserID varchar(50),
    CreateTime datetime, EffectTimeInterv int, IsUsed bit);
CREATE TABLE dbo.Tables (AbstractName varchar(50) NOT NULL, TableGrad int);
CREATE TABLE dbo.TableDefine (TableName varchar(50) NOT NULL, FieldName varchar(50) NOT NULL, FieldType varchar(20),
    FieldLenth int, IsKey bit, "IsNull" bit, IsID bit);
CREATE TABLE dbo.KJAndKJAField (KJATableName varchar(50) NOT NULL, KJAFieldName varchar(50) NOT NULL,
    KJSysTableName varchar(50), KJSysFieldName varchar(50));
CREATE TABLE dbo.WKWaterVaporFactor (MineCode varchar(20) NOT NULL, GroupCode varchar(20) NOT NULL,
    PeakRatioMax float, PeakRatioMin float, WavWidthRatioMax float, WavWidthRatioMin float);
CREATE TABLE dbo.CannonInfo (SensorCode varchar(50), StartTime datetime, EndTime datetime, MaxValue float, MaxTime datetime,
    Distence float, MineCode varchar(20), GroupCode varchar(20), CannonPlanID int, UserID varchar(50));
CREATE TABLE dbo.CannonInfoTemp (SensorCode varchar(50), StartTime datetime, EndTime datetime, MaxValue float,
    MaxValueTime datetime, Distence float, MineCode varchar(20), GroupCode varchar(20));
CREATE TABLE dbo.KJADataOverInfo (WKFaceNameID varchar(50), WKFaceName varchar(100), SensorCode varchar(50),
    MineCode varchar(20), GroupCode varchar(20), GasStrengthRatio varchar(20), WaveLenthRatio varchar(20),
    StartTimeNew datetime, EndTimeNew datetime, StartTimeOld datetime, EndTimeOld datetime,
    GasMaxValueTimeNew datetime, GasMaxValueTimeOld datetime, LenthNew float, LenthOld float,
    GashPeakValueNew float, GashPeakValueOld float, Result varchar(50));

-- 组表：前缀为组编号+矿编号
CREATE TABLE dbo.G01M01SensorIndex (SensorCode varchar(50) NOT NULL PRIMARY KEY, HistDataTable varchar(100),
    RecentDataTable varchar(100), OperLogTable varchar(100), CreateTime datetime, Address varchar(50),
    SensorType varchar(50), SensorUnit varchar(20), MaxMeasure float, Upddz float, Downddz float, Downdfz float,
    UpAlarm float, Updfz float, DownAlarm float, Ref varchar(50));
CREATE TABLE dbo.G01M01ReadNormalDataLog (SensorCode varchar(50) NOT NULL, SaveTime datetime, SaveMode int);
CREATE TABLE dbo.G01M01RealData (SensorCode varchar(50) NOT NULL, DataValue float, RecTime datetime, Color bit,
    Perp int, Flag bit, KvValue float);

-- 初始数据
INSERT INTO dbo.SystemParameter (MineCode, GroupCode, CheckInterv, CheckTime, RealDataInterv, SampleInterv, KJType)
    VALUES ('M01', 'G01', 1, '2', 7, 1000, 2);
INSERT INTO dbo.CannonFlagParameter (MineCode, GroupCode, TopPntFlag, StartFlagTimeInterv, StartFlagStrength, EndFlagStrength, EndFlagTimeInterv)
    VALUES ('M01', 'G01', 0.5, 240, 1.3, 1.2, 120);
INSERT INTO dbo.WKWaterVaporFactor (MineCode, GroupCode, PeakRatioMax, PeakRatioMin, WavWidthRatioMax, WavWidthRatioMin)
    VALUES ('M01', 'G01', 1.5, 0.5, 1.5, 0.5);
INSERT INTO dbo.Tables (AbstractName, TableGrad) VALUES ('RecentData', 3), ('HistoryData', 3), ('OperLog', 3);
INSERT INTO dbo.TableDefine (TableName, FieldName, FieldType, FieldLenth, IsKey, "IsNull", IsID) VALUES
    ('RecentData', 'SensorCode', 'varchar', 50, 1, 0, 0),
    ('RecentData', 'DataValue', 'float', 0, 0, 1, 0),
    ('RecentData', 'RecTime', 'datetime', 0, 1, 0, 0),
    ('RecentData', 'Color', 'bit', 0, 0, 1, 0),
    ('RecentData', 'EvFlag', 'int', 0, 0, 1, 0),
    ('RecentData', 'Perp', 'int', 0, 0, 1, 0),
    ('RecentData', 'Flag', 'bit', 0, 0, 1, 0),
    ('RecentData', 'KvValue', 'float', 0, 0, 1, 0),
    ('HistoryData', 'SensorCode', 'varchar', 50, 1, 0, 0),
    ('HistoryData', 'DataValue', 'float', 0, 0, 1, 0),
    ('HistoryData', 'RecTime', 'datetime', 0, 1, 0, 0),
    ('HistoryData', 'Color', 'bit', 0, 0, 1, 0),
    ('HistoryData', 'EvFlag', 'int', 0, 0, 1, 0),
    ('HistoryData', 'Perp', 'int', 0, 0, 1, 0),
    ('HistoryData', 'Flag', 'bit', 0, 0, 1, 0),
    ('HistoryData', 'KvValue', 'float', 0, 0, 1, 0),
    ('OperLog', 'SensorCode', 'varchar', 50, 1, 0, 0),
    ('OperLog', 'DataValue', 'varchar', 20, 0, 1, 0),
    ('OperLog', 'RecTime', 'datetime', 0, 1, 0, 0);
-- KJ实时数据表和传感器定义表的字段（KJ表见stubs/KJ.sql）
INSERT INTO dbo.KJAndKJAField (KJATableName, KJAFieldName, KJSysTableName, KJSysFieldName) VALUES
    ('G01M01RealData', 'SensorCode', 'RealTimeData', 'Point'),
    ('G01M01RealData', 'DataValue', 'RealTimeData', 'Value'),
    ('G01M01RealData', 'RecTime', 'RealTimeData', 'ValueTime'),
    ('G01M01SensorIndex', 'SensorCode', 'G01M01SensorDefine', 'Point'),
    ('G01M01SensorIndex', 'Address', 'G01M01SensorDefine', 'Address'),
    ('G01M01SensorIndex', 'SensorType', 'G01M01SensorDefine', 'TypeName'),
    ('G01M01SensorIndex', 'SensorUnit', 'G01M01SensorDefine', 'Unit'),
    ('G01M01SensorIndex', 'MaxMeasure', 'G01M01SensorDefine', 'RangeMax'),
    ('G01M01SensorIndex', 'Upddz', 'G01M01SensorDefine', 'PowerOffValue'),
    ('G01M01SensorIndex', 'Downddz', 'G01M01SensorDefine', 'PowerOffLow'),
    ('G01M01SensorIndex', 'Downdfz', 'G01M01SensorDefine', 'PowerOnLow'),
    ('G01M01SensorIndex', 'UpAlarm', 'G01M01SensorDefine', 'AlarmValue'),
    ('G01M01SensorIndex', 'Updfz', 'G01M01SensorDefine', 'PowerOnValue'),
    ('G01M01SensorIndex', 'DownAlarm', 'G01M01SensorDefine', 'AlarmLow'),
    ('G01M01SensorIndex', 'Ref', 'G01M01SensorDefine', 'Location');
