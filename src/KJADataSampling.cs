/*
 * Periodically pulls the latest sensor readings from the monitoring system's own database, which
 * is Access or SQL Server as chosen at construction. It recalculates them into a shared table of
 * per-sensor value objects, saves them into the central SQL Server database and hands them to a
 * publisher. The constructor loads the starting sensor table from the central database, and
 * StartBaseSampling must then be called to create the one-shot timer. PauseSampling,
 * ContinueSampling and StopSampling switch the timer through the m_IsSampleStart flag. Each timer
 * run goes through SamplingKJDataHandler, which re-reads the sensor index, picks a reader by
 * database type and system type, and passes the result to the calculation and storage helpers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;

using System.Threading;
using System.Diagnostics;
using System.Timers;
using IXVOTEC.MSRP.KJASystemInfo;
using IXVOTEC.MSRP.KJACommon;

using IXVOTEC.MSRP.ZipName;

namespace IXVOTEC.MSRP.KJADataSampling
{
    class KJADataSampling : System.MarshalByRefObject
    {
        /// <summary>
        /// Null until StartBaseSampling builds it, so ContinueSampling called before that throws
        /// inside its try and the empty catch ends the call with the flag still false.
        /// </summary>
        System.Timers.Timer m_SamplingTimer = null;

        private string m_MineCode = "";
        private string m_GroupCode = "";
        /// <summary>
        /// Per-system settings for this mine and group codes. They supply the sampling interval,
        /// the KJType value that picks the SQL Server reader, and the settings handed to the load
        /// and save helpers.
        /// </summary>
        private KJASystemParameterSetting m_KJASysInfo;

        /// <summary>
        /// Set to true by the handler once the stored sensor count and the sensor index row count
        /// differ. Nothing in this class sets it back to false, so once true it stays true for the
        /// life of the object.
        /// </summary>
        private bool m_IsSensorAddOrDelete = false;
        /// <summary>
        /// Result of the last read from the monitoring database. It is null when that reader threw,
        /// and it is kept from the previous run when the database type matches neither branch.
        /// </summary>
        private DataTable m_CurrentTable;
        /// <summary>
        /// Keyed by sensor code, holding KJSensorValueInfo objects. It is passed by ref to the
        /// recalculation step on every run, so that step may update or replace it before it is
        /// saved and published.
        /// </summary>
        private Hashtable m_KJASensorInfoTab;//启动时，加载KJA 的传感器信息
        private KJSystemDBType m_KJDBType;//表示KJ的数据库类型

        //检察传感器数据的计算和转换信息
        private KJASensorDataCaculateAndConvertInfo m_SensorValueCaculateAndStoreInfo;

        /// <summary>
        /// Static, so every instance shares one value and the most recently constructed sampler
        /// decides it.
        /// </summary>
        static string m_KJMineCode;
        /// <summary>
        /// True while sampling is meant to run. The handler re-arms the timer only when this is
        /// true, which is how a pause or stop made during a run takes effect.
        /// </summary>
        private bool m_IsSampleStart = false;

        //对应磁性频率的 搜索表
        private KJACannonCaculateParameter m_CannonParaInfo;

        /// <summary>
        /// Receives the updated sensor table at the end of each run. When it is null, publishing is
        /// skipped.
        /// </summary>
        IXVOTEC.MSRP.KJACommon.IKJADataPublisher m_DataBroad;
        IKJAServerMessagePath m_MessagePath;
        #region 初始化

        /// <summary>
        /// Returns the code set by the most recent constructor, or null if no instance has been
        /// built yet.
        /// </summary>
        public static string GetKJMineCode
        {
            get
            {
                return m_KJMineCode;
            }
        }

        public bool ProIsSensorAddNewOrDelete
        {
            get
            {
                return m_IsSensorAddOrDelete;

            }
        }

        /// <summary>
        /// The connection type written into the static KJSensorValueInfo.m_KJConnType applies to
        /// all KJSensorValueInfo use, so the last constructed sampler sets it. The settings object
        /// and the unit list are built before GetAllSensorValueInfoInKJA because that load takes
        /// both.
        /// </summary>
        public KJADataSampling(string MineCode,string GroupCode,KJSystemDBType KJDBType,
            IXVOTEC.MSRP.KJACommon.IKJADataPublisher pBoard,IKJAServerMessagePath pMessagePath)
        {
            //初始化基础信息，从数据库中读取
            m_GroupCode = GroupCode;
            m_MineCode = MineCode;
            m_KJDBType = KJDBType;
            m_MessagePath = pMessagePath;

            //配置需要写回的服务器
            KJSensorValueInfo.m_KJConnType = KJDBType;
            m_DataBroad = pBoard;

            //KJA系统的互联互通编码
            m_KJMineCode = KJAZipClassName.FunGetKJMineCode(MineCode, GroupCode);

            m_KJASysInfo = new KJASystemParameterSetting(MineCode, GroupCode);

            // Maps sensor code to unit text. When a code is missing from it, the load fetches this
            // list again.
            SortedList<string, string> SensorUnitList =
                IXVOTEC.MSRP.KJASystemInfo.KJAZipClassName.FunGetSensorUnitList(m_MineCode, m_GroupCode);
           
            m_KJASensorInfoTab = GetAllSensorValueInfoInKJA(MineCode, GroupCode, m_KJASysInfo, SensorUnitList);
            m_SensorValueCaculateAndStoreInfo = new KJASensorDataCaculateAndConvertInfo(m_KJDBType,m_MessagePath);

            // A failed load returns null. Replacing it with an empty table keeps the handler's
            // Count check and the publisher from being handed null on the first run.
            if (m_KJASensorInfoTab == null)
            {
                m_KJASensorInfoTab = new Hashtable();
            }

        }

        /// <summary>
        /// 初始化KJA中现有传感器的最近一次数据
        /// </summary>
        private DataTable DataSampleFromKJAcess()
        {
            try
            {
                // Reads every row of the monitoring system's real-data table from Access, using
                // the foreign table name that the DataValue field maps to. Any failure is logged
                // and null is returned, and the handler passes that null on as the current table.
                OleDbConnection OleDBConn = new OleDbConnection(IXVOTEC.MSRP.KJASystemInfo.MSRPKJAConnInfo.AcessConnInfo);
                OleDbDataAdapter KJADBAdapter;
                DataSet myDataSet = new DataSet();
                DataTable CurrentTable;
                KJAndKJAFieldOBJ KJSysParaInfo;



                // The short table name for this mine and group is mapped through the DataValue
                // field to the table name used in the foreign database.
                string strShortTableName = KJAZipClassName.GetShortTableName(
                    EnumTableName.SensorRealDataTable, m_MineCode, m_GroupCode);
                KJSysParaInfo = KJAZipClassName.GetKJSysFixFieldOBJByFieldName("DataValue", strShortTableName);



                string strSQLSentence = "SELECT * FROM " + KJSysParaInfo.KJSysTableNameValue;

                // The using block disposes the connection even if Fill throws, while the filled
                // DataSet outlives it.
                using (OleDBConn)
                {
                    OleDBConn.Open();
                    KJADBAdapter = new OleDbDataAdapter(strSQLSentence, OleDBConn);
                    KJADBAdapter.Fill(myDataSet, "RealData");
                    CurrentTable = myDataSet.Tables["RealData"];
                    OleDBConn.Close();
                }

                return CurrentTable;
            }
            catch (Exception ex)
            {

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }

        //无历史表
        private DataTable DataSampleFromKJSQLServer2003()
        {
            try
            {
                // Same read as the Access version, but against SQL Server with the table name
                // qualified by database and owner. Connection Timeout is in seconds, and a
                // Connection Lifetime of 0 puts no age limit on pooled connections.
                SqlConnection SQLServerconn = new SqlConnection(MSRPKJAConnInfo.GetKJSQLServerConnString +
                    ";Connection Timeout=1000;Connection LifeTime=0");

                SqlDataAdapter KJDataAdapter;
                DataSet myDataSet = new DataSet();
                DataTable CurrentTable;
                KJAndKJAFieldOBJ KJSysParaInfo;

                string strShortTableName = KJAZipClassName.GetShortTableName(
                    EnumTableName.SensorRealDataTable, m_MineCode, m_GroupCode);
                KJSysParaInfo = KJAZipClassName.GetKJSysFixFieldOBJByFieldName("DataValue", strShortTableName);



                string strSQLSentence = "SELECT * FROM " + MSRPKJAConnInfo.GetKJSQLServerDBName + "." 
                    + MSRPKJAConnInfo.GetKJSQLServerDBOwner + "."
                    + KJSysParaInfo.KJSysTableNameValue;

                using (SQLServerconn)
                {
                    SQLServerconn.Open();
                    KJDataAdapter = new SqlDataAdapter(strSQLSentence, SQLServerconn);
                    KJDataAdapter.Fill(myDataSet, "RealData");
                    CurrentTable = myDataSet.Tables["RealData"];
                    SQLServerconn.Close();
                }
                // An empty table is logged but still returned. Callers therefore get null only
                // when the read threw.
                if(CurrentTable.Rows.Count>=1)
                    return CurrentTable;
                else
                    MonitorCommon.MSRPDiagnostics.Instance.LogEvent( "没有获取到kj2003的数据");

                return CurrentTable;
            }
            catch (Exception ex)
            {

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "没有获取到kj2003的数据"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }

        /// <summary>
        /// 没有历史表
        /// </summary>
        /// <returns></returns>
        private DataTable DataSampleFromKJSQLServer2005() 
        {
            try
            {

                // Identical to the 2003 reader apart from its log text. The KJType value in the
                // settings decides which of the two the handler calls.
                SqlConnection SQLServerconn = new SqlConnection(MSRPKJAConnInfo.GetKJSQLServerConnString + 
                    ";Connection Timeout=1000;Connection LifeTime=0");

                SqlDataAdapter KJDataAdapter;
                DataSet myDataSet = new DataSet();
                DataTable CurrentTable;
                KJAndKJAFieldOBJ KJSysParaInfo;

                string strShortTableName = KJAZipClassName.GetShortTableName(
                    EnumTableName.SensorRealDataTable, m_MineCode, m_GroupCode);
                KJSysParaInfo = KJAZipClassName.GetKJSysFixFieldOBJByFieldName("DataValue", strShortTableName);



                string strSQLSentence = "SELECT * FROM " + MSRPKJAConnInfo.GetKJSQLServerDBName
                    + "." + MSRPKJAConnInfo.GetKJSQLServerDBOwner
                    + "."
                    + KJSysParaInfo.KJSysTableNameValue;

                using (SQLServerconn)
                {
                    SQLServerconn.Open();
                    KJDataAdapter = new SqlDataAdapter(strSQLSentence, SQLServerconn);
                    KJDataAdapter.Fill(myDataSet, "RealData");
                    CurrentTable = myDataSet.Tables["RealData"];
                    SQLServerconn.Close();
                }
                if(CurrentTable.Rows.Count>=1)
                    return CurrentTable;
                else
                     MonitorCommon.MSRPDiagnostics.Instance.LogEvent( "没有获取到KJ2005的数据");

                return CurrentTable;
            }
            catch (Exception ex)
            {

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "没有获取到KJ2005的数据" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }
        #endregion
        /// <summary>
        /// 启动数据采集服务，在服务开始应该运行。
        /// </summary>
        /// <returns></returns>
        public bool StartBaseSampling()
        {
            try
            {
                // The interval comes from the settings in milliseconds, as System.Timers.Timer
                // expects. Each call builds a new timer and attaches the handler to it.
                m_SamplingTimer = new System.Timers.Timer(m_KJASysInfo.GetSampleInterv);
                m_SamplingTimer.Elapsed += new ElapsedEventHandler(SamplingKJDataHandler);

                // Elapsed fires once per Start on a thread-pool thread, and the handler re-arms the
                // timer when its run ends, so runs never overlap.
                m_SamplingTimer.AutoReset = false;
                m_SamplingTimer.Start();
                // Set only after Start returns, so an exception before this line leaves the flag
                // false.
                m_IsSampleStart = true;
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "启动数据采样成功",System.Diagnostics.EventLogEntryType.Information);
                return true;
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);

                // When the timer already exists, it is restarted even though the call reports
                // failure.
                if (m_SamplingTimer != null)
                {
                    m_SamplingTimer.Stop();
                    m_SamplingTimer.Start();
                }

                return false;
            }
        }

        /// <summary>
        /// 外界控制 暂停当前采集服务,一般为当前KJA系统失去连接时停止采集，待KJA连接正常了再开启相关的BorderLand服务
        /// </summary>
        public void PauseSampling()
        {
            try
            {
                // Stops only when running. A run already in progress still finishes, but its final
                // check of m_IsSampleStart keeps it from re-arming the timer.
                if (m_IsSampleStart)
                {
                    m_SamplingTimer.Stop();
                }
                m_IsSampleStart = false;

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "外界暂停数据采集服务",System.Diagnostics.EventLogEntryType.Warning);
            }
            catch
            {
            }
           
        }

        /// <summary>
        /// 外界控制 恢复当前采集服务
        /// </summary>
        public void ContinueSampling()
        {
            try
            {
                // Starts the timer only if sampling was off. The flag is set only when no
                // exception occurs, because a throw skips to the empty catch.
                if (!m_IsSampleStart)
                {
                    m_SamplingTimer.Start();
                }
                m_IsSampleStart = true;

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "重新启动数据采集服务", System.Diagnostics.EventLogEntryType.Warning);
            }
            catch
            {

            }
           
        }


        /// <summary>
        /// 外界控制 终止当前数据采集服务,一般为当前KJA系统失去连接时停止采集，待KJA连接正常了再开启相关的BorderLand服务
        /// </summary>
        public void StopSampling()
        {
            try
            {
                // Behaves exactly like PauseSampling and logs the same message. The timer is
                // stopped but kept, so ContinueSampling can start it again.
                if (m_IsSampleStart)
                {
                    m_SamplingTimer.Stop();
                }
                m_IsSampleStart = false;

                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "外界暂停数据采集服务", System.Diagnostics.EventLogEntryType.Warning);
            }
            catch
            {
            }

        }


        /// <summary>
        /// 实际开始采集服务的主程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SamplingKJDataHandler(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread in a fixed order: read, recalculate, save, then
            // publish. The timer is re-armed only after publishing, so the next run starts a full
            // interval after this one ends, and not at all if sampling was paused or stopped
            // during this run.
            try
            {
                // Built anew on every run. Its constructor reloads the sensor index into a static
                // table shared by all instances of that class, which the save call below walks.
                MoveAndSaveDataToKJADB sensorValueSampling = new MoveAndSaveDataToKJADB(m_MineCode,
                     m_GroupCode, m_KJASysInfo);

                // Sensor index for this mine and group, read fresh on each run. Its row count is
                // compared with the stored sensor table after saving.
                DataTable KJADataTable = KJAMineLevlInfo.FunGetSensorIndexTab(m_MineCode, m_GroupCode);
                // Keeps the timer disabled for the rest of the run. Only the Start at the end of
                // the run, or in the catch, enables it again.
                m_SamplingTimer.Enabled = false;

                    // Rebuilt on each run for this mine and group and handed to the recalculation
                    // step.
                    m_CannonParaInfo = new KJACannonCaculateParameter(m_MineCode, m_GroupCode);

                // If the database type matches neither branch, m_CurrentTable keeps the previous
                // run's table, which is null on the first run.
                if (m_KJDBType == KJSystemDBType.KJACcess)
                {
                    m_CurrentTable = DataSampleFromKJAcess();

                }
                else if (m_KJDBType == KJSystemDBType.KJSQLSERVER)
                {
                    // A KJType of 1 selects the 2003 reader, and any other value selects the 2005
                    // reader.
                    if (m_KJASysInfo.KJType == 1)
                    {
                        //KJ2003模式下一下语句生效
                        m_CurrentTable = DataSampleFromKJSQLServer2003();
                    }
                    else
                    {
                       m_CurrentTable = DataSampleFromKJSQLServer2005();
                    }
                   
                }

                m_SamplingTimer.Stop();

                string strExecuteInfo = "";
                // Hands over the sensor table by ref together with the fresh table, which may be
                // null or empty, and the index. On a false return the helper's message is logged
                // and the run still goes on to save and publish.
                if (!m_SensorValueCaculateAndStoreInfo.ReNewSensorRealValue(ref m_KJASensorInfoTab,
                    m_CurrentTable, KJADataTable, m_CannonParaInfo, m_MineCode, m_GroupCode, m_KJASysInfo, ref strExecuteInfo))
                {
                    MonitorCommon.MSRPDiagnostics.Instance.LogEvent(strExecuteInfo);
                }

                //把施加更新后实时数据保存到当前系统对应的数据库中的实时数据表中
                sensorValueSampling.MoveAndSaveSenosrValue(m_KJASensorInfoTab);

                //传感器是否有添加或者删除
                
                if (m_KJASensorInfoTab.Count != KJADataTable.Rows.Count)
                {
                    // Example: 40 stored sensors against 41 index rows sets the flag, and the
                    // index is then read again.
                    m_IsSensorAddOrDelete = true;
                    KJADataTable = KJAMineLevlInfo.FunGetSensorIndexTab(m_MineCode, m_GroupCode);
                }
                
               
                        // The table can be null here only if the recalculation step set it so
                        // through its ref parameter. m_DataBroad is null when the constructor got
                        // no publisher.
                        if (m_KJASensorInfoTab != null && m_DataBroad != null)
                        {
                            m_DataBroad.FunReleaseKJARealData(m_KJASensorInfoTab);
                        }
                if (m_IsSampleStart)
                    m_SamplingTimer.Start();
            }
            catch (Exception ex)
            {
                // Any error is logged and the timer restarts, so one failed run does not end
                // sampling, unless sampling was paused or stopped meanwhile.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, 
                    "在采样过程中出现错误，采样进行重启:"+ex.ToString(), System.Diagnostics.EventLogEntryType.Error);

                m_SamplingTimer.Stop();
                if (m_IsSampleStart)
                    m_SamplingTimer.Start();
            }

        }

        /// <summary>
        /// 初始化当前系统的传感器的信息，刷新传感器信息Hashtable
        /// </summary>
        /// <returns></returns>
        public static Hashtable GetAllSensorValueInfoInKJA(string strMineCode, string strGroupCode,
            KJASystemParameterSetting pSysParaInfo, SortedList<string, string> pSensorUnitList)
        {
            // Reads from the central database, not the monitoring system, and keeps only rows
            // whose SensorCode is in the sensor index. Any failure outside the row loop is logged
            // and returns null.
            try
            {
                // Reads from the central database connection string, not from the monitoring
                // system.
                SqlConnection SQLServerconn = new SqlConnection(MSRPKJAConnInfo.KJAConnString);

                SqlDataAdapter KJDataAdapter;
                DataSet myDataSet = new DataSet();
                DataTable CurrentTable;

                //搜索最近的实时数据
                string strSQLSentence = "SELECT * FROM " +
                        KJAZipClassName.GetFullTableName(EnumTableName.SensorRealDataTable, strMineCode, strGroupCode)
                        + " WHERE SensorCode IN (SELECT SensorCode FROM " +
                        KJAZipClassName.GetFullTableName(EnumTableName.SensorIndex, strMineCode, strGroupCode)
                        + ")";

                using (SQLServerconn)
                {
                    SQLServerconn.Open();
                    KJDataAdapter = new SqlDataAdapter(strSQLSentence, SQLServerconn);
                    KJDataAdapter.Fill(myDataSet, "KJARealDataTable");
                    CurrentTable = myDataSet.Tables["KJARealDataTable"];
                    SQLServerconn.Close();
                }

                // Each row becomes one KJSensorValueInfo keyed by its sensor code. A row that
                // throws anywhere in this block is skipped without logging.
                Hashtable SensorValueInfoTable = new Hashtable();
                KJSensorValueInfo SensorValueInfo;
                for (int i = 0; i < CurrentTable.Rows.Count; i++)
                {


                    try
                    {
                        DataRow ConRow = CurrentTable.Rows[i];
                        string strSensorCode = ConRow["SensorCode"].ToString();
                        SensorValueInfo = new KJSensorValueInfo(strSensorCode, strMineCode, strGroupCode, 
                            pSysParaInfo); 
                        SensorValueInfo.RecTimeValue = ConRow["RecTime"].ToString();
                        // DataValue must come back as a double. DBNull or another numeric type
                        // fails the cast, and the row is skipped by the catch below. Color may be
                        // a bit or an integer column.
                        SensorValueInfo.RealDataValue = (float)((double)ConRow["DataValue"]);
                        SensorValueInfo.ColorValue = Convert.ToBoolean(ConRow["Color"]);
                        // Every loaded sensor starts with PrepValue 1 and FlagValue true,
                        // regardless of the stored row.
                        SensorValueInfo.PrepValue = 1;
                        SensorValueInfo.FlagValue = true;
                        

                        // A code missing from the unit list triggers a fresh fetch of the whole
                        // list, and that list replaces the parameter for later rows. If the code
                        // is still missing, the SortedList indexer throws and the unit is set to
                        // an empty string.
                        if(pSensorUnitList.ContainsKey(strSensorCode))
                            SensorValueInfo.ProSensorUnit = pSensorUnitList[strSensorCode].ToString();
                        else
                        {
                            try
                            {
                                 pSensorUnitList = IXVOTEC.MSRP.KJASystemInfo.KJAZipClassName.FunGetSensorUnitList(strMineCode, strGroupCode);
                                 SensorValueInfo.ProSensorUnit = pSensorUnitList[strSensorCode].ToString();
                            }
                            catch
                            {
                                SensorValueInfo.ProSensorUnit = "";
                            }
                        }


                        // Hashtable.Add throws on a duplicate key, so a second row for the same
                        // sensor code is dropped by the catch below.
                        SensorValueInfoTable.Add(SensorValueInfo.GetSensorCode, SensorValueInfo);
                    }
                    catch
                    {
                        continue;
                    }
                }
                // Empty when no rows match, and null only when the query or table access outside
                // the row loop fails.
                return SensorValueInfoTable;

            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null,
                    "加载KJA传感器实时值出错:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }

    }
}
