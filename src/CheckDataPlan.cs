/*
 * Runs a timed job that moves old sensor readings from each sensor's recent-data table into its
 * history table and records each move in a save log. The constructor reads the interval and check
 * hour from KJASystemParameterSetting and builds per-sensor save state, and StartCheck attaches
 * FunCheckData to the timer. On each tick FunCheckData first syncs sensor addresses from the
 * definition table. It then moves every sensor if the tick falls in the check hour, and otherwise
 * only sensors whose last logged save is at least 24 hours old. Finally it reloads the index table
 * and save state for the next tick, since the timer, index table and save-state table are instance
 * state shared by all these steps.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Diagnostics;
using System.Timers;
using MonitorCommon;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;



namespace IXVOTEC.MSRP.KJADataSampling
{
    public class CheckDataPlan
    {
        /// <summary>
        /// Mine and group codes passed to KJAZipClassName to build every table name this class
        /// reads or writes.
        /// </summary>
        private string		    m_strMineCode;
        private string          m_strGroupCode;
        /// <summary>
        /// Null when the configured interval is zero; StartCheck and StopCheck then return false.
        /// </summary>
        private System.Timers.Timer m_CheckDataTimer;
        /// <summary>
        /// Set by StartCheck and cleared by StopCheck; FunCheckData restarts the timer after a tick
        /// only while it is true.
        /// </summary>
        private bool            m_IsCheckStart = false;

        /// <summary>
        /// 检测时间,DataBase该参数读取的时间格式为:(Hour:Minute)
        /// </summary>
        private string          m_strCheckTime;
        /// <summary>
        /// Source of the check hour (GetCheckTime) and the age cutoff in days (GetRealDataInterv),
        /// read again on every tick.
        /// </summary>
        private KJASystemParameterSetting	m_KJASysInfo;

        /// <summary>
        /// Rows with SensorCode, RecentDataTable and HistDataTable columns; replaced from
        /// KJAMineLevlInfo after every tick.
        /// </summary>
        private DataTable       m_SensorIndexTab;
        /// <summary>
        /// SensorMoveSaveInfo objects keyed by SensorCode, rebuilt together with m_SensorIndexTab
        /// after every tick.
        /// </summary>
        private Hashtable       m_SensorSaveCol;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strMineCode">煤矿编号</param>
        /// <param name="SensorIndexTable">传感器索引表</param>
        /// <param name="KJASysInfo">系统配置设置对象</param>
        public CheckDataPlan(string strMineCode, string strGroupCode, DataTable SensorIndexTable, KJASystemParameterSetting KJASysInfo)
        {
            // GetCheckInterv is multiplied by 60*1000*60, so it is taken in hours: a value of 2
            // gives 7,200,000 ms between ticks.
            int	ConstCheckInverval = KJASysInfo.GetCheckInterv * 60 * 1000 * 60;

            //如果时间间隔为0不建立定时器
            if (ConstCheckInverval == 0)
            {
                // Returning here leaves every field unset, including the timer, so this object can
                // never start.
                return;
            }

            //设置参数
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
            m_strCheckTime = KJASysInfo.GetCheckTime;
            m_CheckDataTimer = new Timer(ConstCheckInverval);

            //设置传感器索引表
            m_SensorIndexTab = SensorIndexTable;
            
            //设置系统参数对象
            m_KJASysInfo = KJASysInfo;

            // 获取传感器的保存情况信息
            m_SensorSaveCol = SensorMoveSaveInfo.FunGetSensorSaveInfoCol(strMineCode, strGroupCode, SensorIndexTable);
        }


        /// <summary>
        /// 启动数据转移对象
        /// </summary>
        /// <returns></returns>
        public bool StartCheck()
        {
			try
            {
                // No timer means a zero interval was configured in the constructor.
                if (m_CheckDataTimer == null)
                {
                    return false;
                }

                // Each call adds another handler, so calling StartCheck twice runs FunCheckData
                // twice per tick.
                m_CheckDataTimer.Elapsed += new ElapsedEventHandler(FunCheckData);
                // AutoReset keeps the timer firing repeatedly; FunCheckData still stops it for the
                // length of each run.
                m_CheckDataTimer.AutoReset = true;

                //启动检测数据库定时器事件响应
                m_IsCheckStart = true;
                m_CheckDataTimer.Start();
                return true;
            }
            catch (Exception ex)
            {
                // After logging, the timer is stopped and started again, so ticks may still run
                // even though false is returned.
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
				m_CheckDataTimer.Stop();
				m_CheckDataTimer.Start();
                return false;
            }

        }

        /// <summary>
        /// 停止检测
        /// </summary>
        /// <returns></returns>
        public bool StopCheck()
        {
            try
            {
                if (m_CheckDataTimer == null)
                {
                    return false;
                }

                // The flag is cleared before Stop so that a tick already running in FunCheckData
                // sees it and does not restart the timer.
                m_IsCheckStart = false;
                m_CheckDataTimer.Stop();
                return true;
            }
            catch (Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
                return false;
            }
        }


		/// <summary>
		/// 检测数据库函数
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void FunCheckData(Object sender, ElapsedEventArgs e)
		{	
			//定时器停止
			m_CheckDataTimer.Stop();

            //同步传感器索引表中的地址
            FunFixSensorIndexTableWithNewAddress();

			//获取当前服务器时间
			DateTime		CurrentTime;

			//获取当前时间
			CurrentTime = KJACommonFunDefine.FunGetServerCurrentDate();

			// Full move on the tick that falls in the hour of GetCheckTime (hour, or hour:minute).
			// The hour is not zero-padded, so 9 o'clock compares as "9".
			if (CurrentTime.Hour.ToString() == m_KJASysInfo.GetCheckTime.Split(':')[0])
			{
                //到达检测时间，将所有传感器的数据转移到历史表
				FunSaveDataToHistoryTable(m_SensorIndexTab, CurrentTime, m_strMineCode, m_strGroupCode);
			}
            else
            {
                //根据传感器的保存情况转移数据到历史表
                FunSaveParSensorDataToHistoryTab(m_SensorSaveCol, m_SensorIndexTab, CurrentTime, m_strMineCode, m_strGroupCode);
            }

            //需要重新获取传感器的索引表变换传感器的信息
            m_SensorIndexTab = KJAMineLevlInfo.ProGetSensorIndexTable;
            //根据最新的传感器索引表获取新的传感器的保存情况信息
            m_SensorSaveCol = SensorMoveSaveInfo.FunGetSensorSaveInfoCol(m_strMineCode, m_strGroupCode, m_SensorIndexTab);
			
			//启动定时器（检测未被停止时）
			if (m_IsCheckStart)
				m_CheckDataTimer.Start();

			
			// The timer was stopped on entry, so a long run of moves cannot overlap the next tick;
			// it is restarted from this run only if StopCheck has not cleared m_IsCheckStart
			// meanwhile. The reloaded index table and save state apply from the next tick on.
			return;
		}

        /// <summary>
        /// 将数据库中比传感器实时数据和分钟数据多的数据移动到历史表
        /// </summary>
        /// <param name="SensorIndex">传感器语句表</param>
        /// <param name="CurrentTime">当前时间</param>
        /// <param name="strMineCode">煤矿字段</param>
        /// <param name="strGroupCode">读取数据组编号</param>
        /// <returns></returns>
		private bool FunSaveDataToHistoryTable(DataTable SensorIndex, DateTime CurrentTime, string strMineCode, string strGroupCode)
		{
			// Moves, for every sensor in SensorIndex, all recent rows older than the cutoff into
			// its history table, deletes them from the recent table and logs the save time;
			// returns true on success or when there are no sensors, false after logging any error.
			try
			{
				//创建SQL链接
                SqlConnection		ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString + ";Connection Timeout=600;Connection LifeTime=0");
                // The command is reused for the three batches below; its transaction is set only
                // after the connection is opened.
                SqlCommand          MySQLCmd2 = ConnectDB.CreateCommand();

				// An empty string marks a batch with nothing added yet, so the first statement is
				// taken as is and later ones are joined with ';'.
				string				strMoveSql = "";
                string              strMoveAllSql = "";
				string				strDeleteSql = "";
                string              strDeleteAllSql = "";
				string				strInsertLogSql = "";
                string              strInsertLogAllSql = "";

				// Cutoff is CurrentTime minus GetRealDataInterv days, as text: with an interval of
				// 3, only rows recorded more than three days before the server time are copied and
				// deleted.
				string				strTime = CurrentTime.AddDays(-1 * m_KJASysInfo.GetRealDataInterv).ToString("yyyy-MM-dd HH:mm:ss");
				
                //传感器实体共有属性
                string				strSensorCode;
                string				strRecentDataTable;
                string				strHistDataTable;

				// Each row adds one statement to each of the three batches, so n sensors give n
				// copies, n deletes and n log inserts.
				foreach(DataRow SensorRow in SensorIndex.Rows)
                {
					//设置传感器共有变量实体
					strSensorCode = SensorRow["SensorCode"].ToString();
                    strRecentDataTable = SensorRow["RecentDataTable"].ToString();
                    strHistDataTable = SensorRow["HistDataTable"].ToString();
					
					//形成保存语句和移动记录语句
					strMoveSql = "INSERT INTO "+KJAZipClassName.GetFullTableName(EnumTableName.KJC_SensorDataTableHist,strMineCode, strGroupCode, strSensorCode)+
                        " (SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag) SELECT SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag FROM " + 
                        KJAZipClassName.GetFullTableNameByShortName(strRecentDataTable) + " WHERE RecTime<'" + strTime + "'";
					// The delete uses the same cutoff string as the copy, with the recent table
					// named from the mine, group and sensor codes.
					strDeleteSql = "DELETE FROM "+KJAZipClassName.GetFullTableName(EnumTableName.KJC_SensorDataTableRecent,strMineCode, strGroupCode, strSensorCode)+" WHERE RecTime<'"+strTime+"'";
                    // Each sensor gets a log row stamped with CurrentTime; FunGetSaveLogTable
                    // later reads the newest of these as the sensor's last save time. Quotes in
                    // the sensor code are doubled for the SQL literal.
                    strInsertLogSql = "INSERT INTO " + KJAZipClassName.GetFullTableName(EnumTableName.Sys_ReadNormalDataLog,strMineCode, strGroupCode) +
						"(SensorCode,SaveTime)VALUES('" + strSensorCode.Replace("'", "''") + "','" + CurrentTime.ToString("yyyy-MM-dd HH:mm:ss") + "')";
					
					//形成总体语句
					if (strMoveAllSql == "")	strMoveAllSql = strMoveSql;
					else strMoveAllSql = strMoveAllSql + ";" + strMoveSql;
					if (strDeleteAllSql == "")	strDeleteAllSql = strDeleteSql;
					else strDeleteAllSql = strDeleteAllSql + ";" + strDeleteSql;
					if (strInsertLogAllSql == "")	strInsertLogAllSql = strInsertLogSql;
					else strInsertLogAllSql = strInsertLogAllSql + ";" + strInsertLogSql;

                 }

                // An empty index table leaves the batch empty; the connection is then never
                // opened.
                if (strMoveAllSql == "")
                {
                    return true;
                }

                // One transaction covers the three batches. If the delete or log batch fails after
                // the move, the copy is rolled back with it.
                using (ConnectDB)
                {
                    // The connection must be open before BeginTransaction, and the command is
                    // attached to the transaction before any batch runs.
                    MySQLCmd2.CommandText = strMoveAllSql;
                    ConnectDB.Open();
                    MySQLCmd2.Transaction = ConnectDB.BeginTransaction();
                    MySQLCmd2.ExecuteNonQuery();

                    if (strDeleteAllSql != "")
                    {
                        MySQLCmd2.CommandText = strDeleteAllSql;
                        MySQLCmd2.ExecuteNonQuery();
                    }

                    if (strInsertLogAllSql != "")
                    {
                        MySQLCmd2.CommandText = strInsertLogAllSql;
                        MySQLCmd2.ExecuteNonQuery();
                    }

                    // Nothing is written unless this commit is reached; an exception before it
                    // leaves the transaction uncommitted when the using block disposes the
                    // connection.
                    MySQLCmd2.Transaction.Commit();
                    ConnectDB.Close();
                 }

                return true;
			}
			catch(Exception ex)
			{
                // FunCheckData does not use the returned value, so the error shows only in the
                // event log.
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
				return false;
			}
		}

        /// <summary>
        /// 根据传感器的信息保存传感器的数据到历史表
        /// </summary>
        /// <param name="SensorInfoCol">传感器保存信息集合</param>
        /// <param name="SensorIndexTable">传感器索引表</param>
        /// <param name="CurrentTime">当前时间</param>
        /// <param name="strMineCode">煤矿字段</param>
        /// <param name="strGroupCode">读取数据组编号</param>
        /// <returns></returns>
        private bool FunSaveParSensorDataToHistoryTab(Hashtable SensorInfoCol, DataTable SensorIndexTable, DateTime CurrentTime, string strMineCode, string strGroupCode)
        {
            // Builds moves only for sensors that are due: a sensor with no save-log row gets just
            // a log row, a sensor whose last save is 24 hours or more old is moved with the same
            // cutoff as the full move, and any other sensor is skipped. The batches then run in
            // one transaction as in FunSaveDataToHistoryTable.
            try
            {
                //创建SQL链接
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString + ";Connection Timeout=600;Connection LifeTime=0");
                SqlCommand MySQLCmd2 = ConnectDB.CreateCommand();

                string strMoveSql = "";
                string strMoveAllSql = "";
                string strDeleteSql = "";
                string strDeleteAllSql = "";
                string strInsertLogSql = "";
                string strInsertLogAllSql = "";

                string strTime = CurrentTime.AddDays(-1 * m_KJASysInfo.GetRealDataInterv).ToString("yyyy-MM-dd HH:mm:ss");

                //传感器实体共有属性
                string strSensorCode;
                string strRecentDataTable;
                string strHistDataTable;

                DataRow dataRow;
                SensorMoveSaveInfo SensorMove;

                // 根据传感器信息保存数据
                for (int j = 0; j < SensorIndexTable.Rows.Count; j++)
                {
                    // Any error for one row, such as a missing column, skips only that sensor.
                    try
                    {
                        // 获取传感器信息
                        dataRow = SensorIndexTable.Rows[j];
                        strSensorCode = dataRow["SensorCode"].ToString();
                        strRecentDataTable = dataRow["RecentDataTable"].ToString();
                        strHistDataTable = dataRow["HistDataTable"].ToString();


                        // 获取传感器保存的情况
                        SensorMove = (SensorMoveSaveInfo)SensorInfoCol[strSensorCode];

                        // 没有该传感器的保存信息则跳过
                        if (SensorMove == null)
                        {
                            // Hashtable indexing returns null for a missing key, so a sensor
                            // absent from the save-state table is skipped.
                            continue;
                        }

                        // 没有保存记录时只写入保存日志
                        if (SensorMove.ProIsSaveInfoNull)
                        {
                            // A sensor with no log row gets only a log row this time, carried in the
                            // move batch; it adds no delete and no second log statement.
                            strDeleteSql = "";
                            // Both are reset because they would otherwise still hold the previous
                            // sensor's statements when the batches are joined below.
                            strInsertLogSql = "";
                            strMoveSql = "INSERT INTO " +
                                KJAZipClassName.GetFullTableName(EnumTableName.Sys_ReadNormalDataLog, strMineCode, strGroupCode) +
                                "(SensorCode,SaveTime) VALUES('" + 
                                strSensorCode.Replace("'", "''") + "','" + CurrentTime.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        }
                        else
                        {
                            //获取时间的间隔
                            TimeSpan IntervalTime;
                            try
                            {
                                 // Example: a last save 25 hours before CurrentTime gives
                                 // TotalHours 25 and the sensor is moved; 23.5 hours gives a skip
                                 // until a later tick.
                                 IntervalTime = CurrentTime - SensorMove.ProLastSaveTime;

                                // 如果大于一天
                                if (IntervalTime.TotalHours >= 24)
                                {
                                    // Here the source table name is built from the codes, not from
                                    // the row's RecentDataTable column.
                                    strMoveSql = "INSERT INTO "
                                    + KJAZipClassName.GetFullTableName(EnumTableName.KJC_SensorDataTableHist, strMineCode, strGroupCode, strSensorCode) +
                                    " (SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag) SELECT SensorCode,DataValue,RecTime,Color,EvFlag,Perp,Flag FROM "
                                    + KJAZipClassName.GetFullTableName(EnumTableName.KJC_SensorDataTableRecent, strMineCode, strGroupCode, strSensorCode) +
                                    " WHERE RecTime<'" + strTime + "'";
                                    strDeleteSql = "DELETE FROM "
                                    + KJAZipClassName.GetFullTableName(EnumTableName.KJC_SensorDataTableRecent, strMineCode, strGroupCode, strSensorCode) +
                                    " WHERE RecTime<'" + strTime + "'";
                                    strInsertLogSql = "INSERT INTO "
                                    + KJAZipClassName.GetFullTableName(EnumTableName.Sys_ReadNormalDataLog, strMineCode, strGroupCode) +
                                    "(SensorCode,SaveTime)VALUES('"
                                    + strSensorCode.Replace("'", "''") + "','" + CurrentTime.ToString("yyyy-MM-dd HH:mm:ss") + "')";

                                }
                                else
                                {
                                    continue;
                                }
                            }
                            //如果数据库不统一则以下步骤跳过
                            catch
                            {
                                // Any exception while comparing times skips the sensor without
                                // logging.
                                continue;
                            }
                        }

                        //形成总体语句
                        if (strMoveAllSql == "") strMoveAllSql = strMoveSql;
                        else strMoveAllSql = strMoveAllSql + ";" + strMoveSql;
                        // The move batch always grows by one statement, while the delete and log
                        // batches skip empty parts so no stray ';' appears. Example: sensor A with
                        // no log row and sensor B last saved 30 hours ago give move batch 'log A;
                        // copy B', delete batch 'delete B' and log batch 'log B'.
                        if (strDeleteAllSql == "") strDeleteAllSql = strDeleteSql;
                        else if (strDeleteSql != "") strDeleteAllSql = strDeleteAllSql + ";" + strDeleteSql;
                        if (strInsertLogAllSql == "") strInsertLogAllSql = strInsertLogSql;
                        else if (strInsertLogSql != "") strInsertLogAllSql = strInsertLogAllSql + ";" + strInsertLogSql;
                    }
                    catch
                    {
                    }

                }

                // No sensor was due, so nothing is executed.
                if (strMoveAllSql == "")
                {
                    return true;
                }

                // Same order as the full move: copy, then delete, then log, in one transaction.
                using (ConnectDB)
                {
                    MySQLCmd2.CommandText = strMoveAllSql;
                    ConnectDB.Open();
                    MySQLCmd2.Transaction = ConnectDB.BeginTransaction();
                    MySQLCmd2.ExecuteNonQuery();

                    if (strDeleteAllSql != "")
                    {
                        MySQLCmd2.CommandText = strDeleteAllSql;
                        MySQLCmd2.ExecuteNonQuery();
                    }

                    if (strInsertLogAllSql != "")
                    {
                        MySQLCmd2.CommandText = strInsertLogAllSql;
                        MySQLCmd2.ExecuteNonQuery();
                    }

                    MySQLCmd2.Transaction.Commit();
                    ConnectDB.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                // As in the full move, the failure is only logged and no statement is committed.
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
                return false;
            }
        }


        /// <summary>
        /// 同步KJ_Sensor_Index事实表中的地址
        /// </summary>
        private void FunFixSensorIndexTableWithNewAddress()
        {
            // Errors here are logged, not thrown, so a broken definition table never blocks the
            // data move that follows.
            try
            {
             
                //从数据库中采集数据，列出传感器结构性态表的数据信息到设备定义表,BaseMaster
                SqlConnection ConnectDB1 = new SqlConnection(MSRPKJAConnInfo.GetKJSQLServerConnString);

                SqlDataAdapter MyDataAdapter;
                DataSet MyDataSet = new DataSet();
                DataTable MyDataTable;

                // Reads the whole sensor definition table from the separate database given by
                // GetKJSQLServerConnString, named as database.owner.(mine prefix + table name).
                string ReadSql = "SELECT * FROM "+ MSRPKJAConnInfo.GetKJSQLServerDBName +"." + 
                    MSRPKJAConnInfo.GetKJSQLServerDBOwner + "." 
                    + KJAZipClassName.FunGetKJMineCode(m_strMineCode, m_strGroupCode) + KJAZipClassName.m_ConstKJSenorDefineTableName;

                using (ConnectDB1)
                {
                    ConnectDB1.Open();
                    MyDataAdapter = new SqlDataAdapter(ReadSql, ConnectDB1);
                    MyDataAdapter.Fill(MyDataSet, "SensorDefine");
                    MyDataTable = MyDataSet.Tables["SensorDefine"];
                    ConnectDB1.Close();
                }

                // The index rows compared here come from KJAMineLevlInfo.FunGetSensorIndexTab, not
                // from m_SensorIndexTab; m_SensorIndexTab is only replaced after the move.
                DataTable indexTable = KJAMineLevlInfo.FunGetSensorIndexTab(m_strMineCode,m_strGroupCode);

                for (int i = 0; i < indexTable.Rows.Count;i++ )
                {
                    DataRow dataRow = indexTable.Rows[i];

                    string strSensorCode =dataRow["SensorCode"].ToString();
                    string strAddress = dataRow["Address"].ToString();

                    // DataTable.Select filter: the sensor code is matched against the definition
                    // table's Point column, with quotes doubled for the filter literal.
                    DataRow[] dataRows = MyDataTable.Select("Point='" + strSensorCode.Replace("'", "''") + "'");

                    // 传感器索引表中的传感器地址与设备定义表中不一样更新KJ_Sensor_Index事实表
                    if (dataRows.Length > 0)
                    {
                        // Only the first matching definition row is used; sensors with no match
                        // keep their address.
                        DataRow dataRowInMine = dataRows[0];
                        string minAddress = dataRowInMine["Address"].ToString();
                        // Addresses are compared as strings, so a null in either table compares as
                        // an empty string.
                        if (strAddress != minAddress)
                        {
                            // One connection and UPDATE per changed sensor; failures are logged
                            // inside the call.
                            FunUpdateSensorIndexTable(strSensorCode, minAddress);
                        }
                    }                   

                }
               
            }
            catch (Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(this, "同步传感器地址出错:" + ex.ToString(), EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// 更新KJ_Sensor_Index中的传感器地址
        /// </summary>
        /// <param name="strSensorCode"></param>
        /// <param name="strNewAddress"></param>
        private void FunUpdateSensorIndexTable(string strSensorCode,string strNewAddress)
        {
            // Sets Address on every index row with the given SensorCode, passing both values as
            // parameters; errors are logged, not thrown.
            try
            {
                //创建SQL链接
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand MySQLCmd2 = ConnectDB.CreateCommand();


                //更新传感器索引表

                string strUpdateSql = "UPDATE " + KJAZipClassName.GetFullTableName(EnumTableName.Sys_SensorIndex, m_strMineCode, m_strGroupCode) + " SET Address=@Address WHERE SensorCode=@SensorCode";

                using (ConnectDB)
                {
                    MySQLCmd2.CommandText = strUpdateSql;
                    MySQLCmd2.Parameters.AddWithValue("@Address", (object)strNewAddress ?? DBNull.Value);
                    MySQLCmd2.Parameters.AddWithValue("@SensorCode", (object)strSensorCode ?? DBNull.Value);
                    ConnectDB.Open();
                    MySQLCmd2.ExecuteNonQuery();
                    ConnectDB.Close();
                }

                return;
            }
            catch (Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(this, "更新传感器地址出错:" + ex.ToString(), EventLogEntryType.Error);
                return;
            }
        }

        /// <summary>
        /// 在实时表中获取传感器值
        /// </summary>
        /// <param name="strMineCode">矿编号</param>
        /// <param name="strGroupCode">组编号</param>
        /// <param name="strSensorCode">传感器编号</param>
        /// <returns>最小保存时间</returns>
        private DateTime FunGetSaveMinTimeInRecentTable(string strMineCode, string strGroupCode, string strSensorCode)
        {
            // Returns the earliest SaveTime logged for the sensor. If the sensor has no log row,
            // MIN gives NULL, its string is empty, Convert.ToDateTime throws, and the catch
            // returns the server's current time instead.
            try
            {
                //创建SQL链接
                SqlConnection ConnectDB = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand MySQLCmd2 = ConnectDB.CreateCommand();
                DateTime MinSaveTime;

                //显示最近实时数据表的SQL语句
                string strRecentSql = "SELECT MIN(SaveTime) AS SaveTime FROM " + KJAZipClassName.GetFullTableName(EnumTableName.Sys_ReadNormalDataLog, strMineCode, strGroupCode) + " WHERE SensorCode=@SensorCode";

                using(ConnectDB)
                {
                    ConnectDB.Open();
                    MySQLCmd2.CommandText = strRecentSql;
                    MySQLCmd2.Parameters.AddWithValue("@SensorCode", (object)strSensorCode ?? DBNull.Value);
                    MinSaveTime = Convert.ToDateTime(MySQLCmd2.ExecuteScalar().ToString());
                    ConnectDB.Close();
                }

                return MinSaveTime;
            }
            catch(Exception ex)
            {
                MSRPDiagnostics.Instance.LogEvent(this, ex.ToString(), EventLogEntryType.Error);
                return KJACommonFunDefine.FunGetServerCurrentDate();
            }
            
        }

    }
}
