/*
 * Checks blast detection end to end. Most tests build a KJFeeder of timed readings for channel
 * 001A02 and the fan switch, and hand it to a fresh KJAMineLevlInfo through FunSample. They then
 * compare the start, end and "over" events collected in m_Events with the rows written to
 * CannonInfo, CannonInfoTemp, KJADataOverInfo and UserCannonPlanning. Readings sit at 30 s steps
 * from m_BaseTime, so an event time divided by 30 gives its point index. Feeders start from
 * FunNewFeeder, which resets the group first. Tests that act mid-run through OnBatchWritten rely
 * on FunSample assigning m_MineLevlInfo before sampling starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJADataSampling;
using Xunit;

namespace KJADataServer.Tests
{
    /// <summary>
    /// Blasts on the detection channel 001A02 of the active face F1101 (fan switch 001D01 on), with
    /// the seed flag parameters: TopPntFlag 0.5, 240 s and 1.3 to start, 1.2 and 120 s to end.
    /// </summary>
    [Collection("KJA database")]
    public class CannonTest
    {
        private const string m_Face = "F1101";
        private const string m_Sensor = "001A02";
        /// <summary>
        /// Start of the hour before the current one, e.g. 13:00 when the test runs at 14:37. Every
        /// reading and expected time is an offset from it, so even the latest one used, 1530 s in,
        /// lies before the current time.
        /// </summary>
        private readonly DateTime m_BaseTime = DateTime.Now.Date.AddHours(DateTime.Now.Hour).AddHours(-1);
        /// <summary>
        /// One blast, a reading every 30 s: it starts at the second point (0.20), peaks at 1.5 and
        /// ends 120 s after it has fallen to 0.22.
        /// </summary>
        private static readonly double[] m_Blast = { 0.20, 0.20, 0.30, 0.60, 1.00, 1.50, 0.80, 0.22, 0.22, 0.20, 0.20, 0.20 };

        /// <summary>
        /// Filled by the event handlers and read by the assertions. xUnit builds a new instance for
        /// each test, so it starts empty; one test also clears it itself before its second run.
        /// </summary>
        private readonly List<string> m_Events = new List<string>();
        private KJAMineLevlInfo m_MineLevlInfo;

        private KJFeeder FunNewFeeder()
        {
            // The second run in LaterBlastsAreComparedWithThePreviousOne expects KJADataOverInfo
            // to be empty again, so it relies on this reset clearing the rows of the first run.
            KJATestDB.ResetGroup(100, 2, 1);
            // the first tick creates the sensors, the second sees the fan running
            return new KJFeeder()
                .Add(m_Sensor, "0.20", m_BaseTime.AddSeconds(-60), "001D01", "开", m_BaseTime.AddSeconds(-60))
                .Add(m_Sensor, "0.20", m_BaseTime.AddSeconds(-30));
        }

        /// <summary>
        /// Scales only the points above 0.5 (0.60, 1.00, 1.50, 0.80). The rise that starts a blast
        /// and the fall to 0.22 that ends it keep their values and times; with PeakFactor 2 the
        /// peak becomes 3.0 at StartSecond + 150. The clone keeps the shared m_Blast unchanged for
        /// later calls.
        /// </summary>
        private KJFeeder FunAddBlast(KJFeeder pFeeder, int StartSecond, double PeakFactor)
        {
            double[] Values = (double[])m_Blast.Clone();
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] > 0.5 ? Values[i] * PeakFactor : Values[i];
            }
            // A blast spans 12 points, from 0 to 330 s after StartSecond, so starts placed 600 s
            // apart never overlap.
            return pFeeder.AddSeries(m_Sensor, m_BaseTime.AddSeconds(StartSecond), 30, Values);
        }

        private void FunSample(KJFeeder pFeeder)
        {
            // Assigned before any handler is attached and before sampling, so OnBatchWritten
            // callbacks can cancel or confirm on the same instance that is being fed.
            m_MineLevlInfo = new KJAMineLevlInfo(KJATestDB.MineCode, KJATestDB.GroupCode);
            // ProPlanningID shows as -1 when no planning row exists, as the cancelled-blast test
            // expects. Times use the same HH:mm:ss format as FunTime, so the strings compare
            // exactly.
            m_MineLevlInfo.HANDLER_CannonStarted += (Sensor, Time, Value, Plan) => m_Events.Add("start " + Sensor.GetSensorCode + " " + Time.ToString("HH:mm:ss") + " plan " + Plan.ProPlanningID);
            m_MineLevlInfo.HANDLER_CannonEnded += (Sensor, Time) => m_Events.Add("end " + Sensor + " " + Time.ToString("HH:mm:ss"));
            // an over-limit comparison, as the client sees it in the tick's data
            m_MineLevlInfo.On_KJARealDataReleasetEvent += Table =>
            {
                KJSensorValueInfo Sensor = (KJSensorValueInfo)Table[m_Sensor];
                // Entries are skipped only when null; the "0.##" format drops trailing zeros, so a
                // ratio of 2.0 is recorded as "over 2".
                if (Sensor != null && Sensor.ProIsOver)
                {
                    m_Events.Add("over " + Sensor.ProPeakRatio.ToString("0.##"));
                }
            };
            pFeeder.Sample(m_MineLevlInfo);
        }

        private string FunTime(int Second)
        {
            return m_BaseTime.AddSeconds(Second).ToString("HH:mm:ss");
        }

        [Fact]
        public void ABlastIsSavedWithItsEventsAndThePlan()
        {
            // the reading of 120 s is sampled twice, as when the KJ system has not renewed it
            KJFeeder Feeder = FunNewFeeder().AddSeries(m_Sensor, m_BaseTime, 30, 0.20, 0.20, 0.30, 0.60, 1.00).Add()
                .AddSeries(m_Sensor, m_BaseTime.AddSeconds(150), 30, 1.50, 0.80, 0.22, 0.22, 0.20, 0.20, 0.20);
            // Planning row 7 for the active face, not yet used and created an hour before the
            // readings. The blast takes it up ("plan 7") and the test later finds it marked used.
            KJATestDB.Execute("INSERT INTO dbo.UserCannonPlanning (PlanningID,WKFaceID,UserID,CreateTime,EffectTimeInterv,IsUsed) VALUES (7,@Face,'U001',@CreateTime,8,0)",
                "@Face", m_Face, "@CreateTime", m_BaseTime.AddHours(-1));
            FunSample(Feeder);

            // Start at 30 s, the second 0.20 point. End at 330 s, 120 s after the fall to 0.22 at
            // 210 s. The doubled 120 s reading adds no extra event.
            Assert.Equal(new[] { "start 001A02 " + FunTime(30) + " plan 7", "end 001A02 " + FunTime(330) }, m_Events.ToArray());
            DataTable Cannon = KJATestDB.Query("SELECT * FROM dbo.CannonInfo");
            Assert.Single(Cannon.Rows);
            Assert.Equal(m_BaseTime.AddSeconds(30), Convert.ToDateTime(Cannon.Rows[0]["StartTime"]));
            Assert.Equal(m_BaseTime.AddSeconds(330), Convert.ToDateTime(Cannon.Rows[0]["EndTime"]));
            Assert.Equal(1.5, Convert.ToDouble(Cannon.Rows[0]["MaxValue"]), 3);
            // The 1.50 peak is the first point of the second series, at 150 s.
            Assert.Equal(m_BaseTime.AddSeconds(150), Convert.ToDateTime(Cannon.Rows[0]["MaxTime"]));
            Assert.Equal(2.4, Convert.ToDouble(Cannon.Rows[0]["Distence"]), 3);
            Assert.Equal(7, Convert.ToInt32(Cannon.Rows[0]["CannonPlanID"]));
            Assert.Equal("U001", Cannon.Rows[0]["UserID"]);
            Assert.Single(KJATestDB.Query("SELECT * FROM dbo.CannonInfoTemp WHERE SensorCode=@Sensor", "@Sensor", m_Sensor).Rows);
            Assert.Equal(1, KJATestDB.Query("SELECT * FROM dbo.UserCannonPlanning WHERE IsUsed='1'").Rows.Count);
            // A first blast has no earlier one to compare with, so no over-limit row is written.
            Assert.Empty(KJATestDB.Query("SELECT * FROM dbo.KJADataOverInfo").Rows);
        }

        [Fact]
        public void LaterBlastsAreComparedWithThePreviousOne()
        {
            KJFeeder Feeder = FunNewFeeder();
            FunAddBlast(Feeder, 0, 1);
            FunAddBlast(Feeder, 600, 1);
            // Peaks of 1.5, 1.5 and 3.0 give the second blast ratio 1 and the third ratio 2. Only
            // ratio 2 is above the ProWavPeakRatioMaxValue of 1.5 asserted in
            // OnlyActiveFacesAndTheirDetectionChannelsCount, and only it is reported as over the
            // limit.
            FunAddBlast(Feeder, 1200, 2);
            FunSample(Feeder);

            DataTable Over = KJATestDB.Query("SELECT * FROM dbo.KJADataOverInfo ORDER BY StartTimeNew");
            // The first blast yields no row, so three blasts give two rows.
            Assert.Equal(2, Over.Rows.Count);
            Assert.Equal("1", Over.Rows[0]["GasStrengthRatio"]);
            Assert.Equal("指标未超限", Over.Rows[0]["Result"]);
            Assert.Equal("2", Over.Rows[1]["GasStrengthRatio"]);
            Assert.Equal("指标超限", Over.Rows[1]["Result"]);
            Assert.Equal(m_Face, Over.Rows[1]["WKFaceNameID"]);
            Assert.Equal(new[] { "over 2" }, m_Events.Where(Event => Event.StartsWith("over")));

            // the over-limit result still reaches the client when its record can't be saved
            m_Events.Clear();
            Feeder = FunAddBlast(FunAddBlast(FunNewFeeder(), 0, 1), 600, 2);
            // Revoked after FunNewFeeder has reset the group. The finally block restores the grant
            // even if sampling throws, so later tests in the collection can insert again.
            KJATestDB.Execute("REVOKE INSERT ON dbo.KJADataOverInfo FROM kja");
            try
            {
                FunSample(Feeder);
            }
            finally
            {
                KJATestDB.Execute("GRANT INSERT ON dbo.KJADataOverInfo TO kja");
            }
            Assert.Empty(KJATestDB.Query("SELECT * FROM dbo.KJADataOverInfo").Rows);
            Assert.Equal(new[] { "over 2" }, m_Events.Where(Event => Event.StartsWith("over")));
        }

        [Fact]
        public void ACancelledBlastIsNotSaved()
        {
            // cancelled at 240 s, when the fall to 0.22 at 210 s has started the end wait; the next
            // blast's end is still timed from its own points
            KJFeeder Feeder = FunAddBlast(FunAddBlast(FunNewFeeder(), 0, 1), 600, 1);
            Feeder.OnBatchWritten = Batch =>
            {
                if (Batch == 10)
                {
                    m_MineLevlInfo.FunCancelCurrentCannon(m_Face);
                }
            };
            FunSample(Feeder);

            // The cancelled blast still raises its end event, at the cancel time of 240 s rather
            // than 330 s. Only the second blast (630 to 930 s, i.e. 600 + 30 and 600 + 330)
            // reaches CannonInfo.
            Assert.Equal(new[] { "start 001A02 " + FunTime(30) + " plan -1", "end 001A02 " + FunTime(240), "start 001A02 " + FunTime(630) + " plan -1", "end 001A02 " + FunTime(930) }, m_Events);
            DataTable Cannon = KJATestDB.Query("SELECT StartTime FROM dbo.CannonInfo");
            Assert.Single(Cannon.Rows);
            Assert.Equal(m_BaseTime.AddSeconds(630), Convert.ToDateTime(Cannon.Rows[0][0]));
        }

        [Fact]
        public void AConfirmedBlastIsSavedWithTheConfirmingUser()
        {
            KJFeeder Feeder = FunAddBlast(FunNewFeeder(), 0, 1);
            Feeder.OnBatchWritten = Batch =>
            {
                if (Batch == 7)
                {
                    // F1102 is not the active face, so U009's confirmation must not take effect;
                    // the saved row carries U008.
                    m_MineLevlInfo.FunUserAffirmCurrentCannon("F1102", "U009");
                    m_MineLevlInfo.FunUserAffirmCurrentCannon(m_Face, "U008");
                }
            };
            FunSample(Feeder);

            DataTable Cannon = KJATestDB.Query("SELECT UserID FROM dbo.CannonInfo");
            Assert.Equal("U008", Cannon.Rows[0]["UserID"]);
        }

        [Fact]
        public void ARiseBelowTopPntFlagIsDropped()
        {
            // The highest point, 0.48, stays under TopPntFlag 0.5.
            KJFeeder Feeder = FunNewFeeder().AddSeries(m_Sensor, m_BaseTime, 30, 0.20, 0.20, 0.30, 0.40, 0.45, 0.48, 0.22, 0.22, 0.20, 0.20, 0.20);
            FunSample(Feeder);

            // Two events are still raised, but nothing is saved to CannonInfo.
            Assert.Equal(2, m_Events.Count);
            Assert.Empty(KJATestDB.Query("SELECT * FROM dbo.CannonInfo").Rows);
        }

        [Fact]
        public void AFallBeforeTheStartRestartsTheSearch()
        {
            // The dip from 0.30 to 0.25 at 90 s comes before any start; the later 0.60 and the
            // fall to 0.22 raise no event either.
            KJFeeder Feeder = FunNewFeeder().AddSeries(m_Sensor, m_BaseTime, 30, 0.20, 0.20, 0.30, 0.25, 0.60, 0.22, 0.22, 0.20);
            FunSample(Feeder);

            Assert.Empty(m_Events);
        }

        [Fact]
        public void TheEndNeedsEndFlagTimeIntervWithoutARise()
        {
            KJFeeder Feeder = FunNewFeeder().AddSeries(m_Sensor, m_BaseTime, 30, 0.20, 0.20, 0.30, 0.60, 1.00, 1.50, 0.80, 0.22, 0.22, 0.23, 0.22, 0.21, 0.20, 0.20, 0.20);
            FunSample(Feeder);

            // 0.23 at 270 s restarts the 120 s wait, so the blast ends at 390 s, not 330 s
            Assert.Equal("end 001A02 " + FunTime(390), m_Events[1]);
            // The saved EndTime follows the delayed end event, not the first 0.22 point.
            Assert.Equal(m_BaseTime.AddSeconds(390), Convert.ToDateTime(KJATestDB.Query("SELECT EndTime FROM dbo.CannonInfo").Rows[0][0]));
        }

        [Fact]
        public void TheLatestBlastIsReadBack()
        {
            KJATestDB.ResetGroup(100, 2, 1);
            // Saved directly without sampling, so the read-back test does not depend on detection.
            KJACannonInfo Saved = new KJACannonInfo(m_Sensor, KJATestDB.MineCode, KJATestDB.GroupCode);
            Saved.ProCannonStartPnt = new KJAPoint { ProDataTimeValue = m_BaseTime };
            Saved.ProCannonEndPnt = new KJAPoint { ProDataTimeValue = m_BaseTime.AddMinutes(5) };
            Saved.ProPeakValuePnt = new KJAPoint { ProDataTimeValue = m_BaseTime.AddMinutes(2), ProSensorValue = 1.25f };
            Saved.ProCannonPlanStartTime = m_BaseTime;
            Saved.ProCannonLenth = 2.4f;
            Saved.ProConfirmUserID = "U001";
            Assert.True(Saved.FunSaveCannonInfoToDB());
            // without its peak a blast can't be saved, and the caller is told
            KJACannonInfo NoPeak = new KJACannonInfo(m_Sensor, KJATestDB.MineCode, KJATestDB.GroupCode);
            NoPeak.ProCannonEndPnt = new KJAPoint { ProDataTimeValue = m_BaseTime.AddMinutes(15) };
            NoPeak.ProCannonStartPnt = new KJAPoint { ProDataTimeValue = m_BaseTime.AddMinutes(10) };
            // Its later times (10 to 15 minutes) must not become the latest row, so the read-back
            // below still returns the blast saved above.
            Assert.False(NoPeak.FunSaveCannonInfoToDB());

            KJACannonInfo Read = KJACannonInfo.FunGetCannonInfoByDB();
            Assert.Equal(m_BaseTime.AddMinutes(5), Read.ProCannonEndPnt.ProDataTimeValue);
            Assert.Equal(1.25f, Read.ProPeakValuePnt.ProSensorValue);
            Assert.Equal(m_BaseTime.AddMinutes(2), Read.ProPeakValuePnt.ProDataTimeValue);
            Assert.Equal(2.4f, Read.ProCannonLenth);
            Assert.Equal("U001", Read.ProConfirmUserID);
            // A start at m_BaseTime and an end five minutes later give the width of 5.
            Assert.Equal(5f, Read.FunGetWavWidth());
        }

        [Fact]
        public void OnlyActiveFacesAndTheirDetectionChannelsCount()
        {
            KJACannonCaculateParameter ParaInfo = new KJACannonCaculateParameter(KJATestDB.MineCode, KJATestDB.GroupCode);

            // F1101 is the only active face. 001A01 is in no active face's detection channels, so
            // its lookup gives null.
            Assert.Equal(new object[] { m_Face }, new System.Collections.ArrayList(ParaInfo.ProGetActiveWKFaceCol.Keys).ToArray());
            Assert.Equal(m_Face, ParaInfo.FunIsSensorInActiveWorkSpace(m_Sensor).ProWKFaceID);
            Assert.Null(ParaInfo.FunIsSensorInActiveWorkSpace("001A01"));
            Assert.Equal(1.5f, ParaInfo.ProWavPeakRatioMaxValue);
            Assert.Equal(0.5f, ParaInfo.ProGetCannonFlagInfo.ProTopPntFlag);

            // a limit column of another type than float is an error that is logged
            KJATestDB.Execute("ALTER TABLE dbo.WKWaterVaporFactor ALTER COLUMN PeakRatioMax TYPE real");
            // The finally block turns the column back into float, so the limit can be read again
            // by the tests that follow.
            try
            {
                Assert.Contains("获取喷雾因子参数出错", KJATestDB.LogWrittenDuring(() => new KJACannonCaculateParameter(KJATestDB.MineCode, KJATestDB.GroupCode)));
            }
            finally
            {
                KJATestDB.Execute("ALTER TABLE dbo.WKWaterVaporFactor ALTER COLUMN PeakRatioMax TYPE float");
            }
        }
    }
}
