/*
 * Fills the sensor index and save-log tables by hand, then checks that a fresh KJAMineLevlInfo
 * reloads both. It also checks that the static settings list built from the index is keyed by
 * sensor code and carries each row's columns, and that an empty index gives an empty list. Sharing
 * the KJA database collection keeps ResetGroup from running alongside the sampling tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using IXVOTEC.MSRP.KJADataSampling;
using IXVOTEC.MSRP.KJASystemInfo;
using Xunit;

namespace KJADataServer.Tests
{
    /// <summary>
    /// FunReNewSensorIndex, FunReNewSaveLogTab and the sensor settings list from the index.
    /// </summary>
    [Collection("KJA database")]
    public class SensorIndexTest
    {
        [Fact]
        public void IndexAndSaveLogAreReloadedAndGiveTheSensorSettings()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            KJAMineLevlInfo MineLevlInfo = new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            KJATestDB.Execute("INSERT INTO dbo.G01M01SensorIndex (SensorCode,Address,SensorType,SensorUnit,MaxMeasure,UpAlarm) VALUES "
                + "('001A01','1-1','甲烷','%CH4',4,1.0),('001A02','1-2','甲烷','%CH4',4,0.8)");
            KJATestDB.Execute("INSERT INTO dbo.G01M01ReadNormalDataLog (SensorCode,SaveTime,SaveMode) VALUES ('001A01',@SaveTime,0)",
                "@SaveTime", DateTime.Now.AddDays(-1));

            DataTable Index = MineLevlInfo.FunReNewSensorIndex();
            Assert.Equal(2, Index.Rows.Count);
            // FunReNewSensorIndex stores the very table it returns in the static
            // ProGetSensorIndexTable.
            Assert.Same(Index, KJAMineLevlInfo.ProGetSensorIndexTable);
            Assert.Single(MineLevlInfo.FunReNewSaveLogTab().Rows);

            SortedList<string, KJASensorSettingInfo> Settings = KJAMineLevlInfo.FunGetSensorIndexObjInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            // The SortedList gives its keys in order, 001A01 before 001A02, and UpAlarm 0.8 is
            // compared to three places after conversion to double.
            Assert.Equal(new[] { "001A01", "001A02" }, Settings.Keys);
            Assert.Equal("1-2", Settings["001A02"].FunGetSettingValue("Address"));
            Assert.Equal(0.8, Convert.ToDouble(Settings["001A02"].FunGetSettingValue("UpAlarm")), 3);
        }

        [Fact]
        public void AnEmptyIndexGivesAnEmptySettingsList()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            Assert.Empty(KJAMineLevlInfo.FunGetSensorIndexObjInfo(KJATestDB.MineCode, KJATestDB.GroupCode));
        }
    }
}
