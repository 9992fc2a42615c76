using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJADataSampling;
using IXVOTEC.MSRP.KJASystemInfo;

namespace KJADataServer.Tests
{
    /// <summary>
    /// Test helper: SQL through the service's own connection, a clean group for each test, and a
    /// feeder that writes the next KJ readings each time the service publishes a tick.
    /// </summary>
    public static class KJATestDB
    {
        public const string MineCode = "M01";
        public const string GroupCode = "G01";

        public static int Execute(string strSql, params object[] NameValues)
        {
            using (SqlConnection Connection = new SqlConnection(MSRPKJAConnInfo.KJAConnString))
            {
                SqlCommand Command = new SqlCommand(strSql, Connection);
                for (int i = 0; i < NameValues.Length; i += 2)
                {
                    Command.Parameters.AddWithValue((string)NameValues[i], NameValues[i + 1] ?? DBNull.Value);
                }
                Connection.Open();
                return Command.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string strSql, params object[] NameValues)
        {
            using (SqlConnection Connection = new SqlConnection(MSRPKJAConnInfo.KJAConnString))
            {
                SqlDataAdapter Adapter = new SqlDataAdapter(strSql, Connection);
                for (int i = 0; i < NameValues.Length; i += 2)
                {
                    Adapter.SelectCommand.Parameters.AddWithValue((string)NameValues[i], NameValues[i + 1]);
                }
                DataTable Table = new DataTable();
                Adapter.Fill(Table);
                return Table;
            }
        }

        /// <summary>
        /// Empties the group's tables, the blast tables and the KJ readings, drops the sensor tables
        /// and sets the system parameters the test runs with. CheckTime defaults to an hour twelve
        /// hours away, so the plan's tick takes the per-sensor move.
        /// </summary>
        public static void ResetGroup(int SampleInterv, int KJType, int CheckInterv, string CheckTime = null)
        {
            DataTable SensorTables = Query("SELECT table_name FROM information_schema.tables WHERE table_schema='dbo' AND table_name LIKE 'g01m01%' "
                + "AND table_name NOT IN ('g01m01sensorindex','g01m01realdata','g01m01readnormaldatalog')");
            foreach (DataRow Row in SensorTables.Rows)
            {
                Execute("DROP TABLE dbo." + Row[0]);
            }
            Execute("DELETE FROM dbo.G01M01SensorIndex;DELETE FROM dbo.G01M01RealData;DELETE FROM dbo.G01M01ReadNormalDataLog;"
                + "DELETE FROM dbo.CannonInfo;DELETE FROM dbo.CannonInfoTemp;DELETE FROM dbo.KJADataOverInfo;"
                + "DELETE FROM dbo.UserCannonPlanning;DELETE FROM kj.RealTimeData");
            Execute("UPDATE kj.G01M01SensorDefine SET Address='1-1' WHERE Point='001A01'");
            Execute("UPDATE dbo.SystemParameter SET SampleInterv=@SampleInterv,KJType=@KJType,CheckInterv=@CheckInterv,CheckTime=@CheckTime WHERE MineCode=@MineCode AND GroupCode=@GroupCode",
                "@SampleInterv", SampleInterv, "@KJType", KJType, "@CheckInterv", CheckInterv,
                "@CheckTime", CheckTime ?? ((DateTime.Now.Hour + 12) % 24).ToString(), "@MineCode", MineCode, "@GroupCode", GroupCode);
        }

        /// <summary>
        /// The text of the event log entries written while the action runs (MONO_EVENTLOG_TYPE=local:folder,
        /// as the README's test command sets it).
        /// </summary>
        public static string LogWrittenDuring(Action pAction)
        {
            string strLogFolder = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), MonitorCommon.MSRPDiagnostics.MSRPEventLogName);
            Func<string, int> EntryNumber = strFile => int.Parse(Path.GetFileNameWithoutExtension(strFile));
            int LastEntry = Directory.Exists(strLogFolder) ? Directory.GetFiles(strLogFolder).Select(EntryNumber).DefaultIfEmpty(0).Max() : 0;
            pAction();
            return string.Join("\n", Directory.GetFiles(strLogFolder).Where(strFile => EntryNumber(strFile) > LastEntry).Select(File.ReadAllText));
        }

        /// <summary>
        /// Writes one KJ reading (insert or update of the point's row).
        /// </summary>
        public static void WriteKJValue(string strPoint, string strValue, DateTime ValueTime)
        {
            Execute("DELETE FROM kj.RealTimeData WHERE Point=@Point;INSERT INTO kj.RealTimeData (Point,Value,ValueTime) VALUES (@Point,@Value,@ValueTime)",
                "@Point", strPoint, "@Value", strValue, "@ValueTime", ValueTime);
        }
    }

    /// <summary>
    /// The test classes that reset the group share this fixture: when they have run, it resets the
    /// group once more with the SystemParameter values found before them, so the start finds its
    /// database as loaded.
    /// </summary>
    [Xunit.CollectionDefinition("KJA database")]
    public class KJADatabaseCollection : Xunit.ICollectionFixture<KJADatabaseCollection>, IDisposable
    {
        private readonly DataRow m_SavedParameter = KJATestDB.Query("SELECT SampleInterv,KJType,CheckInterv,CheckTime FROM dbo.SystemParameter WHERE MineCode=@MineCode AND GroupCode=@GroupCode",
            "@MineCode", KJATestDB.MineCode, "@GroupCode", KJATestDB.GroupCode).Rows[0];

        public void Dispose()
        {
            KJATestDB.ResetGroup((int)m_SavedParameter[0], (int)m_SavedParameter[1], (int)m_SavedParameter[2], m_SavedParameter[3].ToString());
        }
    }

    /// <summary>
    /// Subscribed to On_KJARealDataReleasetEvent: records each published table and, inside the
    /// tick (so before the next one), writes the next batch of KJ readings.
    /// </summary>
    public class KJFeeder
    {
        private readonly List<object[]> m_Batches = new List<object[]>();
        private int m_Next = 0;
        private int m_Count = 0;
        private readonly ManualResetEvent m_Done = new ManualResetEvent(false);
        public readonly List<Hashtable> Published = new List<Hashtable>();
        /// <summary>
        /// Called inside the tick after the batch of that number was written.
        /// </summary>
        public Action<int> OnBatchWritten;

        /// <summary>
        /// A batch: point, value, time, point, value, time, ...
        /// </summary>
        public KJFeeder Add(params object[] Readings)
        {
            m_Batches.Add(Readings);
            return this;
        }

        /// <summary>
        /// Adds one batch per value of a single point, a reading every StepSeconds.
        /// </summary>
        public KJFeeder AddSeries(string strPoint, DateTime StartTime, int StepSeconds, params double[] Values)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Add(strPoint, Values[i].ToString(), StartTime.AddSeconds(i * StepSeconds));
            }
            return this;
        }

        public void WriteNext()
        {
            object[] Batch = m_Batches[m_Next];
            for (int i = 0; i < Batch.Length; i += 3)
            {
                KJATestDB.WriteKJValue((string)Batch[i], (string)Batch[i + 1], (DateTime)Batch[i + 2]);
            }
            m_Next++;
            if (OnBatchWritten != null)
            {
                OnBatchWritten(m_Next - 1);
            }
        }

        public void OnRelease(Hashtable RemotingTable)
        {
            Published.Add((Hashtable)RemotingTable.Clone());
            m_Count++;
            if (m_Next < m_Batches.Count)
            {
                WriteNext();
            }
            else
            {
                m_Done.Set();
            }
        }

        /// <summary>
        /// Subscribes, writes the first batch, samples until every batch has been sampled once,
        /// then stops sampling.
        /// </summary>
        public void Sample(KJAMineLevlInfo MineLevlInfo)
        {
            MineLevlInfo.On_KJARealDataReleasetEvent += OnRelease;
            WriteNext();
            Assert(MineLevlInfo.FunStartSampling(KJSystemDBType.KJSQLSERVER), "FunStartSampling returned false");
            Assert(m_Done.WaitOne(TimeSpan.FromSeconds(20 + m_Batches.Count * 2)), "sampling stopped after " + m_Count + " ticks");
            // the tick re-arms its timer just after publishing
            Thread.Sleep(50);
            MineLevlInfo.FunStopSampling();
        }

        private static void Assert(bool Condition, string strMessage)
        {
            if (!Condition)
            {
                throw new Exception(strMessage);
            }
        }
    }
}
