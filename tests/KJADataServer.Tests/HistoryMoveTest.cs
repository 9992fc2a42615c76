/*
 * Checks how old readings move from per-sensor RecentData tables into HistoryData. The move is
 * tested both through the plan started by KJAMineLevlInfo.FunStartMoveInterv and through
 * MoveAndSaveDataToKJADB.SaveSensorInfoToHistoryTable. Most cases first create the sensors with
 * one sampling tick, which also resets the group. They then seed RecentData and ReadNormalDataLog
 * rows at offsets from m_Now and inspect the tables afterwards. FunRunCheckPlanOnce reaches the
 * plan's private timer by reflection so it fires within 200 ms, then polls the log table until the
 * pass has run.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Threading;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJADataSampling;
using IXVOTEC.MSRP.KJASystemInfo;
using Xunit;

namespace KJADataServer.Tests
{
    /// <summary>
    /// FunStartMoveInterv (CheckDataPlan) and SaveSensorInfoToHistoryTable, with RealDataInterv 7 days.
    /// </summary>
    [Collection("KJA database")]
    public class HistoryMoveTest
    {
        /// <summary>
        /// Start of the current hour, e.g. 14:00 at 14:37. Seeded rows are whole days or hours
        /// before it, which fits the second-precision strings used in the SQL filters.
        /// </summary>
        private readonly DateTime m_Now = DateTime.Now.Date.AddHours(DateTime.Now.Hour);

        /// <summary>
        /// One sampling tick creates 001A01, 001A02 and 001D01 with their tables and index rows.
        /// </summary>
        private Hashtable FunCreateSensors()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            KJFeeder Feeder = new KJFeeder().Add("001A01", "0.30", m_Now, "001A02", "0.20", m_Now, "001D01", "开", m_Now);
            Feeder.Sample(new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode));
            // The first published table is keyed by sensor code. The last test removes 001D01 from
            // it and hands it to SaveSensorInfoToHistoryTable.
            return Feeder.Published[0];
        }

        private void FunAddRecent(string strSensor, DateTime RecTime)
        {
            // The table name is built from the sensor code, so the table exists only once
            // FunCreateSensors has created that sensor.
            KJATestDB.Execute("INSERT INTO dbo.G01M01" + strSensor + "RecentData (SensorCode,DataValue,RecTime) VALUES (@Sensor,0.5,@RecTime)",
                "@Sensor", strSensor, "@RecTime", RecTime);
        }

        private void FunAddLog(string strSensor, DateTime SaveTime)
        {
            KJATestDB.Execute("INSERT INTO dbo.G01M01ReadNormalDataLog (SensorCode,SaveTime,SaveMode) VALUES (@Sensor,@SaveTime,0)",
                "@Sensor", strSensor, "@SaveTime", SaveTime);
        }

        private int FunCount(string strSql)
        {
            return KJATestDB.Query(strSql).Rows.Count;
        }

        /// <summary>
        /// Starts the plan of a new KJAMineLevlInfo with its hourly timer set to 200 ms, waits for a
        /// log row newer than the test start, then stops the plan.
        /// </summary>
        private void FunRunCheckPlanOnce()
        {
            KJAMineLevlInfo MineLevlInfo = new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            // Both field names are private. If either is renamed, GetField returns null and this
            // line throws a NullReferenceException.
            CheckDataPlan Plan = (CheckDataPlan)typeof(KJAMineLevlInfo).GetField("m_CheckDataInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MineLevlInfo);
            ((System.Timers.Timer)typeof(CheckDataPlan).GetField("m_CheckDataTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plan)).Interval = 200;
            // Set one second back because the filter below cuts Started to whole seconds. A log
            // row written in the same second as this call still counts as newer.
            DateTime Started = DateTime.Now.AddSeconds(-1);

            Assert.True(MineLevlInfo.FunStartMoveInterv());
            // Polls at most 100 times, 100 ms apart (about 10 s). On time-out it carries on, and
            // the assertions fail instead.
            for (int i = 0; i < 100 && FunCount("SELECT * FROM dbo.G01M01ReadNormalDataLog WHERE SaveTime>'" + Started.ToString("yyyy-MM-dd HH:mm:ss") + "'") == 0; i++)
            {
                Thread.Sleep(100);
            }
            // Gives the rest of the pass time to finish after its first log row, before the plan
            // is stopped.
            Thread.Sleep(300);
            Plan.StopCheck();
        }

        [Fact]
        public void ThePlanMovesOldRowsOfSensorsSavedADayAgoAndLogsIt()
        {
            FunCreateSensors();
            // 001A01 was last saved two days ago, so the plan moves it. The 10-day-old row is past
            // the 7-day cutoff; the 1-day-old row is not.
            FunAddRecent("001A01", m_Now.AddDays(-10));
            FunAddRecent("001A01", m_Now.AddDays(-1));
            FunAddLog("001A01", m_Now.AddDays(-2));
            // saved two hours ago: left alone
            FunAddRecent("001A02", m_Now.AddDays(-10));
            FunAddLog("001A02", m_Now.AddHours(-2));
            // 001D01 has no log row: it only gets one, and 001A01's statements do not run again for it
            FunRunCheckPlanOnce();

            // Exactly the 10-day-old row moved, 001A01 gets a log row newer than m_Now, and 001A02
            // keeps only its old log row.
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01001A01HistoryData"));
            Assert.Equal(0, FunCount("SELECT * FROM dbo.G01M01001A01RecentData WHERE RecTime<'" + m_Now.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss") + "'"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01001A01RecentData"));
            Assert.Equal(0, FunCount("SELECT * FROM dbo.G01M01001A02HistoryData"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01001A02RecentData"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01ReadNormalDataLog WHERE SensorCode='001A01' AND SaveTime>'" + m_Now.ToString("yyyy-MM-dd HH:mm:ss") + "'"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01ReadNormalDataLog WHERE SensorCode='001A02'"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01ReadNormalDataLog WHERE SensorCode='001D01'"));

            // a delete that fails after the copy takes the copy and the log rows back with it
            FunCreateSensors();
            FunAddRecent("001A01", m_Now.AddDays(-10));
            FunAddLog("001A01", m_Now.AddDays(-2));
            // Makes the delete from RecentData fail after the copy into HistoryData.
            KJATestDB.Execute("REVOKE DELETE ON dbo.G01M01001A01RecentData FROM kja");
            FunRunCheckPlanOnce();

            Assert.Equal(0, FunCount("SELECT * FROM dbo.G01M01001A01HistoryData"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01001A01RecentData"));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01ReadNormalDataLog"));
        }

        [Fact]
        public void AReloadedSaveLogUpdatesTheSaveState()
        {
            DataTable SaveLog = new DataTable();
            SaveLog.Columns.Add("SaveTime", typeof(DateTime));
            SaveLog.Columns.Add("SensorCode", typeof(string));
            SaveLog.Columns.Add("SaveMode", typeof(int));
            // The same DataTable goes to the constructor and later to FunReNewInfo. While it is
            // empty, the save info stays null.
            SensorMoveSaveInfo SaveInfo = new SensorMoveSaveInfo("001A01", KJATestDB.MineCode, KJATestDB.GroupCode, SaveLog);
            Assert.True(SaveInfo.ProIsSaveInfoNull);

            SaveLog.Rows.Add(m_Now.AddDays(-1), "001A01", 0);
            // After a row for 001A01 is added, reloading reports success and takes that row's
            // SaveTime as the last save.
            Assert.True(SaveInfo.FunReNewInfo(SaveLog));
            Assert.False(SaveInfo.ProIsSaveInfoNull);
            Assert.Equal(m_Now.AddDays(-1), SaveInfo.ProLastSaveTime);
        }

        [Fact]
        public void ThePlanSyncsIndexAddressesWithTheKJDefinitions()
        {
            FunCreateSensors();
            // Changes only 001A01's definition; 001A02 keeps its address.
            KJATestDB.Execute("UPDATE kj.G01M01SensorDefine SET Address='2-9' WHERE Point='001A01'");
            FunRunCheckPlanOnce();

            // Ordered by code, so row 0 is 001A01 and row 1 is 001A02.
            DataTable Index = KJATestDB.Query("SELECT SensorCode,Address FROM dbo.G01M01SensorIndex ORDER BY SensorCode");
            Assert.Equal("2-9", Index.Rows[0]["Address"]);
            Assert.Equal("1-2", Index.Rows[1]["Address"]);
        }

        [Fact]
        public void AZeroCheckIntervBuildsNoPlan()
        {
            // The third argument is 0 here, where the other tests pass 1, and FunStartMoveInterv
            // then returns false.
            KJATestDB.ResetGroup(100, 2, 0);
            Assert.False(new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode).FunStartMoveInterv());
        }

        [Fact]
        public void SaveSensorInfoToHistoryTableMovesRowsBeforeTheFullCutoff()
        {
            Hashtable SensorValueCol = FunCreateSensors();
            // an indexed sensor without a value is skipped
            SensorValueCol.Remove("001D01");
            // Of the rows 10 and 6 days old, only the 10-day row lies before the 7-day cutoff and
            // moves; the 6-day row stays in RecentData.
            FunAddRecent("001A01", m_Now.AddDays(-10));
            FunAddRecent("001A01", m_Now.AddDays(-6));
            FunAddLog("001A01", m_Now.AddDays(-8));
            MoveAndSaveDataToKJADB MoveInfo = new MoveAndSaveDataToKJADB(KJATestDB.MineCode, KJATestDB.GroupCode,
                new KJASystemParameterSetting(KJATestDB.MineCode, KJATestDB.GroupCode));

            Assert.True(MoveInfo.SaveSensorInfoToHistoryTable(SensorValueCol));
            DataTable History = KJATestDB.Query("SELECT RecTime FROM dbo.G01M01001A01HistoryData");
            Assert.Single(History.Rows);
            Assert.Equal(m_Now.AddDays(-10), Convert.ToDateTime(History.Rows[0][0]));
            Assert.Equal(1, FunCount("SELECT * FROM dbo.G01M01001A01RecentData"));
        }
    }
}
