/*
 * Runs a KJAMineLevlInfo through real sampling ticks against the test database. Each test resets
 * the group, queues KJ readings in a KJFeeder and lets the feeder write one batch per published
 * tick. It then checks the published sensor objects and the RealData, RecentData, OperLog and
 * event log contents. The class is in the KJA database collection, so it does not run in parallel
 * with the other group-resetting classes, and the saved SystemParameter values are restored once
 * they finish. The last test checks the static number helpers and uses no database.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Threading;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJADataSampling;
using IXVOTEC.MSRP.KJASystemInfo;
using Xunit;

namespace KJADataServer.Tests
{
    /// <summary>
    /// FunStartSampling: KJ readings in, sensor objects, RealData, RecentData/OperLog and Kv out.
    /// </summary>
    [Collection("KJA database")]
    public class SamplingTest
    {
        /// <summary>
        /// Start of the previous hour: at 13:40 it is 13:00, and at 00:40 it is 23:00 of the day
        /// before.
        /// </summary>
        private readonly DateTime m_BaseTime = DateTime.Now.Date.AddHours(DateTime.Now.Hour).AddHours(-1);

        /// <summary>
        /// Sample returns only after every queued batch has been published once and sampling has
        /// stopped, so the checks that follow see settled data.
        /// </summary>
        private KJAMineLevlInfo FunSample(KJFeeder pFeeder)
        {
            KJAMineLevlInfo MineLevlInfo = new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            pFeeder.Sample(MineLevlInfo);
            return MineLevlInfo;
        }

        [Fact]
        public void SamplingPublishesAndStoresTheKJValues()
        {
            // SampleInterv 100, KJType 2 (the KJ2005 reader, as the log test below shows) and
            // CheckInterv 1, with CheckTime left to the twelve-hours-away default.
            KJATestDB.ResetGroup(100, 2, 1);
            KJFeeder Feeder = new KJFeeder()
                .Add("001A01", "0.30", m_BaseTime, "001D01", "开", m_BaseTime)
                .Add("001A01", "0.32", m_BaseTime.AddSeconds(10), "001D01", "开", m_BaseTime.AddSeconds(10))
                .Add("001A01", "0.35", m_BaseTime.AddSeconds(20), "001D01", "停", m_BaseTime.AddSeconds(20));
            // Three batches give three published ticks in order (0.30/开, 0.32/开, then 0.35/停), so
            // the last table is the one that read the third batch.
            FunSample(Feeder);

            Hashtable Last = Feeder.Published[Feeder.Published.Count - 1];
            KJSensorValueInfo Gas = (KJSensorValueInfo)Last["001A01"];
            KJSensorValueInfo Fan = (KJSensorValueInfo)Last["001D01"];
            // A numeric point keeps its reading as a float in RealData state, while a switch point
            // keeps its text in ProOperValue and is in OperRecord state.
            Assert.Equal(0.35f, Gas.RealDataValue);
            Assert.Equal(SensorState.RealData, Gas.ProSensorStateValue);
            Assert.Equal("停", Fan.ProOperValue);
            Assert.Equal(SensorState.OperRecord, Fan.ProSensorStateValue);

            DataTable RealData = KJATestDB.Query("SELECT DataValue,RecTime FROM dbo.G01M01RealData WHERE SensorCode='001A01'");
            // RealData keeps one row per sensor, holding the latest value together with the
            // reading's own time.
            Assert.Equal(0.35, Convert.ToDouble(RealData.Rows[0]["DataValue"]), 3);
            Assert.Equal(m_BaseTime.AddSeconds(20), Convert.ToDateTime(RealData.Rows[0]["RecTime"]));
            DataTable Recent = KJATestDB.Query("SELECT DataValue FROM dbo.G01M01001A01RecentData ORDER BY RecTime");
            // The two oldest RecentData rows are the second and third readings, so the first
            // reading, taken while the sensor was new, is not stored there. Values are rounded to
            // two places before comparing.
            Assert.Equal(new[] { 0.32, 0.35 }, new[] { Math.Round(Convert.ToDouble(Recent.Rows[0][0]), 2), Math.Round(Convert.ToDouble(Recent.Rows[1][0]), 2) });
            DataTable OperLog = KJATestDB.Query("SELECT DataValue FROM dbo.G01M01001D01OperLog ORDER BY RecTime");
            Assert.Equal("开", OperLog.Rows[0][0].ToString());
            Assert.Equal("停", OperLog.Rows[1][0].ToString());
        }

        [Fact]
        public void NewKJSensorGetsItsTablesIndexRowAndRealDataRow()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            KJFeeder Feeder = new KJFeeder().Add("001A01", "0.30", m_BaseTime);
            FunSample(Feeder);

            // Only the first published object is checked, because that is the tick that met the
            // point for the first time.
            Assert.True(((KJSensorValueInfo)Feeder.Published[0]["001A01"]).ProSensorIsNew);
            DataTable Index = KJATestDB.Query("SELECT * FROM dbo.G01M01SensorIndex");
            Assert.Single(Index.Rows);
            Assert.Equal("1-1", Index.Rows[0]["Address"]);
            Assert.Equal("%CH4", Index.Rows[0]["SensorUnit"]);
            Assert.Equal("G01M01001A01RecentData", Index.Rows[0]["RecentDataTable"]);
            // The new sensor gets three tables named after group, mine and point, the RecentData
            // table from the index row being one of them.
            Assert.Equal(3, KJATestDB.Query("SELECT table_name FROM information_schema.tables WHERE table_name LIKE 'g01m01001a01%'").Rows.Count);
            Assert.Equal(1, KJATestDB.Query("SELECT * FROM dbo.G01M01RealData WHERE SensorCode='001A01'").Rows.Count);
        }

        [Fact]
        public void KvAfterARestartIsTheKvOfTheStoredHourAndTheNewReading()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            // 001A01 is bound to face F1101, whose fan switch 001D01 must run for Kv to be computed
            FunSample(new KJFeeder().Add("001A01", "0.30", m_BaseTime, "001D01", "开", m_BaseTime));
            // The first three values go into the recent table at base plus 20, 30 and 40 minutes,
            // and the fourth is the new reading at base plus 55. The expected Kv is the sample
            // standard deviation over the mean: mean 0.475, squared deviations summing to 0.0875,
            // divided by 3 gives 0.02917, whose root 0.1708 over 0.475 is about 0.36.
            float[] Values = { 0.30f, 0.50f, 0.70f, 0.40f };
            for (int i = 0; i < 3; i++)
            {
                KJATestDB.Execute("INSERT INTO dbo.G01M01001A01RecentData (SensorCode,DataValue,RecTime) VALUES ('001A01',@DataValue,@RecTime)",
                    "@DataValue", Values[i], "@RecTime", m_BaseTime.AddMinutes(20 + i * 10));
            }
            KJATestDB.Execute("UPDATE dbo.G01M01RealData SET Color=1 WHERE SensorCode='001A01'");
            // a new KJAMineLevlInfo, as after a restart, loads the RealData rows (Color too) and seeds
            // its Kv window from the recent table
            KJFeeder Feeder = new KJFeeder().Add("001A01", "0.40", m_BaseTime.AddMinutes(55), "001D01", "开", m_BaseTime.AddMinutes(55));
            FunSample(Feeder);

            double Mean = Values.Average();
            double Kv = Math.Sqrt(Values.Sum(Value => (Value - Mean) * (Value - Mean)) / (Values.Length - 1)) / Mean;
            Assert.Equal(Kv, ((KJSensorValueInfo)Feeder.Published[0]["001A01"]).ProKV, 2);
            DataTable RealData = KJATestDB.Query("SELECT KvValue FROM dbo.G01M01RealData WHERE SensorCode='001A01'");
            Assert.Equal(Kv, Convert.ToDouble(RealData.Rows[0][0]), 2);
            Assert.True(((KJSensorValueInfo)Feeder.Published[0]["001A01"]).ColorValue);
        }

        [Fact]
        public void StopSamplingStopsPublishing()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            KJFeeder Feeder = new KJFeeder().Add("001A01", "0.30", m_BaseTime);
            FunSample(Feeder);
            int Count = Feeder.Published.Count;
            // 600 ms after Sample has stopped sampling, no further table may have been published.
            Thread.Sleep(600);
            Assert.Equal(Count, Feeder.Published.Count);

            // stopped by a client while the first tick publishes: no tick follows
            KJAMineLevlInfo MineLevlInfo = new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            Feeder = new KJFeeder().Add("001A01", "0.31", m_BaseTime.AddSeconds(10));
            // No batch is written before the start, so the only batch is written during the first
            // publish and the stop runs inside that tick.
            Feeder.OnBatchWritten = Batch => MineLevlInfo.FunStopSampling();
            MineLevlInfo.On_KJARealDataReleasetEvent += Feeder.OnRelease;
            Assert.True(MineLevlInfo.FunStartSampling(KJSystemDBType.KJSQLSERVER));
            // Waits up to 200 × 100 ms, which is 20 s, for the first publish.
            for (int i = 0; i < 200 && Feeder.Published.Count == 0; i++)
            {
                Thread.Sleep(100);
            }
            // Then gives any following tick 600 ms to appear; exactly one table must have been
            // recorded.
            Thread.Sleep(600);
            Assert.Single(Feeder.Published);
        }

        [Fact]
        public void AKJRowThatCannotBeReadIsSkipped()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            KJFeeder Feeder = new KJFeeder()
                .Add("001A01", "0.30", m_BaseTime, "001A02", "0.20", m_BaseTime, "001D01", "开", m_BaseTime)
                .Add("001A01", "0.31", m_BaseTime.AddSeconds(10), "001A02", "0.21", m_BaseTime.AddSeconds(10));
            // Batch 1 is written during the first tick's publish. Nulling 001A01's ValueTime right
            // after it makes that row unreadable for the second tick, while 001A02 stays readable.
            Feeder.OnBatchWritten = Batch =>
            {
                if (Batch == 1)
                {
                    KJATestDB.Execute("UPDATE kj.RealTimeData SET ValueTime=NULL WHERE Point='001A01'");
                }
            };
            FunSample(Feeder);

            // Published[1] is the second tick's table, where 001A01 keeps the first tick's value
            // and time (as a yyyy-MM-dd HH:mm:ss string). In RealData it also stays at 0.30, while
            // 001A02 moves on to 0.21.
            KJSensorValueInfo Skipped = (KJSensorValueInfo)Feeder.Published[1]["001A01"];
            Assert.Equal(0.30f, Skipped.RealDataValue);
            Assert.Equal(m_BaseTime.ToString("yyyy-MM-dd HH:mm:ss"), Skipped.RecTimeValue);
            DataTable RealData = KJATestDB.Query("SELECT SensorCode,DataValue FROM dbo.G01M01RealData ORDER BY SensorCode");
            Assert.Equal(0.30, Convert.ToDouble(RealData.Rows[0]["DataValue"]), 3);
            Assert.Equal(0.21, Convert.ToDouble(RealData.Rows[1]["DataValue"]), 3);
        }

        /// <summary>
        /// The text of the event log entries written while one tick samples an empty KJ table.
        /// </summary>
        private string FunLogOfAnEmptyKJTick(int KJType)
        {
            KJATestDB.ResetGroup(100, KJType, 1);
            // Add() with no readings queues an empty batch, and ResetGroup has emptied
            // kj.RealTimeData, so the single tick finds no KJ rows and logs that.
            return KJATestDB.LogWrittenDuring(() => FunSample(new KJFeeder().Add()));
        }

        [Fact]
        public void KJTypeOneTakesThe2003ReaderAndOtherTypesThe2005Reader()
        {
            // Matching is case-sensitive, so each check relies on the reader's own spelling:
            // kj2003 in lower case for type 1, KJ2005 in upper case for type 2.
            string strLog2003 = FunLogOfAnEmptyKJTick(1);
            Assert.Contains("没有获取到kj2003的数据", strLog2003);
            Assert.DoesNotContain("KJ2005", strLog2003);
            string strLog2005 = FunLogOfAnEmptyKJTick(2);
            Assert.Contains("没有获取到KJ2005的数据", strLog2005);
            Assert.DoesNotContain("kj2003", strLog2005);
        }

        [Fact]
        public void NumbersAreFiniteAndUnitsAreStripped()
        {
            float fValue = 0;
            Assert.True(KJAZipClassName.IsNumeric("1.25", ref fValue));
            Assert.Equal(1.25f, fValue);
            // The current culture's text for NaN and for infinity is rejected, though float
            // parsing accepts both.
            Assert.False(KJAZipClassName.IsNumeric(double.NaN.ToString(), ref fValue));
            Assert.False(KJAZipClassName.IsNumeric(double.PositiveInfinity.ToString(), ref fValue));
            Assert.False(KJAZipClassName.IsNumeric("开", ref fValue));

            // The unit passed as the second argument is stripped before conversion; text that is
            // not a number, such as 停, gives 0.
            Assert.Equal(0.52f, KJAZipClassName.FunChangeStrToSingle("0.52%CH4", "%CH4"));
            Assert.Equal(0f, KJAZipClassName.FunChangeStrToSingle("停", ""));
        }
    }
}
