/*
 * Acts as the remotable server object for one mine and group. The constructor loads that group's
 * sensor index and save-log tables from SQL Server and uses them to build the parameter,
 * data-moving and check-plan helpers. Cannon start and end notifications raised by the server
 * message path are relayed to client event subscribers, and real-time sensor hashtables passed to
 * FunReleaseKJARealData are broadcast to every subscriber. The constructor does not start
 * sampling: a client must call FunStartSampling first, which creates the sampling object that the
 * stop, confirm and cancel methods pause and resume. A subscriber whose callback throws is
 * unsubscribed, and the loop goes on to the remaining subscribers.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using MonitorCommon;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;
namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 本类主要的作用
    /// 1、为所有的连接给予事件
    /// 2、启动本任务组采集与监测任务
    /// </summary>
    public class KJAMineLevlInfo : MarshalByRefObject, IKJADataPublisher
    {



        /// <summary>
        /// Mine and group codes fixed at construction; every table name and helper in this object
        /// is keyed by this pair.
        /// </summary>
        string m_strMineCode;
        string m_strGroupCode;


        /// <summary>
        /// Static, so all instances share one table, and each constructor call or
        /// FunReNewSensorIndex replaces it. ProGetSensorIndexTable therefore returns whatever table
        /// was loaded last by any instance, or null if that load failed.
        /// </summary>
        static DataTable m_TabSensorIndex;
        /// <summary>
        /// Save-log rows for this mine and group, loaded by the constructor and reloaded by
        /// FunReNewSaveLogTab; null after a failed query.
        /// </summary>
        DataTable m_TabSaveLog;
        /// <summary>
        /// 调用实现采样接口的KJADataSampling
        /// </summary>
        KJADataSampling m_DataSamplingObj;

        #region DataSampling
        /// <summary>
        /// 移动数据及保存数据对象
        /// </summary>
        MoveAndSaveDataToKJADB m_MoveRecInfo;
        /// <summary>
        /// 检测数据在当前设置的用户情况
        /// </summary>
        CheckDataPlan m_CheckDataInfo;

        /// <summary>
        /// 获取系统的相关参数
        /// </summary>
        KJASystemParameterSetting m_KJAMineInfo;
        #endregion

        #region  towConfirm
        /// <summary>
        /// 状信息
        /// </summary>
        IKJAServerMessagePath m_ServerMessagePath;
        #endregion

        #region EventReg
        /// <summary>
        /// 向注册的客户监控端输出数据
        /// </summary>
        public event BroadCastEventHandler On_KJARealDataReleasetEvent;
        /// <summary>
        /// 这个代表，当开始进入放炮计算时
        /// </summary>
        public event EVENT_ServerToClientSensorCannonStarted HANDLER_CannonStarted;
        /// <summary>
        /// 这个代表，当一次放炮处理结束后的分析结果
        /// </summary>
        public event EVENT_ServerToClientSensorCannonEnded HANDLER_CannonEnded;

        #endregion
        public string ProGetMineCode
        {
            get
            {
                return m_strMineCode;
            }

        }
        public string ProGetGroupCode
        {
            get
            {
                return m_strGroupCode;
            }
        }
        public static DataTable ProGetSensorIndexTable
        {
            get
            {
                return KJAMineLevlInfo.m_TabSensorIndex;
            }
        }

        /// <summary>
        /// The order of steps matters: the tables and m_KJAMineInfo must exist before the helpers
        /// that take them are built. The message path must exist before its events are subscribed.
        /// A failed table query only logs and leaves a null table, so construction still completes.
        /// </summary>
        public KJAMineLevlInfo(string strMineCode, string strGroupCode)
        {

            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;



            //通过传入的的参数，获取传感器索引列表
            m_TabSensorIndex = FunGetSensorIndexTab(strMineCode, strGroupCode);
            //通过传入的的参数，获取保存数据表
            m_TabSaveLog = this.FunGetSensorSaveLogTab(strMineCode, strGroupCode);
            // Built before m_MoveRecInfo and m_CheckDataInfo because both receive it as an
            // argument.
            m_KJAMineInfo = new KJASystemParameterSetting(strMineCode, strGroupCode);


            m_MoveRecInfo = new MoveAndSaveDataToKJADB(strMineCode, strGroupCode, this.m_KJAMineInfo);
            m_CheckDataInfo = new CheckDataPlan(strMineCode, strGroupCode, m_TabSensorIndex, m_KJAMineInfo);
            // The same message path instance is later passed to KJADataSampling, so sampling and
            // the cannon relays here share one channel.
            m_ServerMessagePath = new KJAServerMessagePath();

            // FunStartServer currently does no work and returns true; its result is not checked.
            FunStartServer();

            //本对象代理接受：放炮开始启停
            this.m_ServerMessagePath.HANDLER_CannonStarted += new EVENT_ServerCaculateCannonStart(FunOnCannonStarted);
            //本对象代理接受：放炮结束，并返回小于阀值的数据点
            this.m_ServerMessagePath.HANDLER_CannonEnded += new EVENT_ServerCaculateCannonEnd(FunOnCannonEnded);

        }



        /// <summary>
        /// Passes each client only the sensor code and the end time taken from the sensor value,
        /// not the cannon info object.
        /// </summary>
        protected virtual void FunOnCannonEnded(
            IKJSensorValueInfo pKJSensorValueInfo,
            KJACannonInfo pCurrentCannonInfo)
        {
            try
            {
                EVENT_ServerToClientSensorCannonEnded tHandler = null;

                if (HANDLER_CannonEnded != null)
                {
                    // The sensor code and time are read before the loop, so a value that can't be
                    // read is logged below and unsubscribes nobody.
                    string tStrTime = ((KJSensorValueInfo)pKJSensorValueInfo).RecTimeValue;
                    string tStrSensorCode = ((KJSensorValueInfo)pKJSensorValueInfo).GetSensorCode;
                    // Parses with the current culture. A null time string gives DateTime.MinValue,
                    // and a string that cannot be parsed throws FormatException into the outer
                    // catch.
                    DateTime tEndTime = Convert.ToDateTime(tStrTime);
                    // GetInvocationList returns a copy, so removing a handler inside the loop does
                    // not disturb the iteration.
                    foreach (Delegate d in HANDLER_CannonEnded.GetInvocationList())
                    {
                        try
                        {
                            tHandler = (EVENT_ServerToClientSensorCannonEnded)d;
                            tHandler(tStrSensorCode, tEndTime);
                        }
                        catch
                        {
                            // A client whose callback throws is removed so later events skip it;
                            // unlike the other relays, the removal is not logged.
                            HANDLER_CannonEnded -= tHandler;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Reached only on a failure outside the per-client loop, for example a bad cast or
                // time string. The error is logged and sampling is then paused and resumed.
                MSRPDiagnostics.Instance.LogEvent(this, " 在放炮结束中客户端退出连接发生错误:" + err.Message, System.Diagnostics.EventLogEntryType.Error);
                this.m_DataSamplingObj.PauseSampling();
                this.m_DataSamplingObj.ContinueSampling();
            }
        }

        /// <summary>
        /// Relays the start notification with all four arguments passed to every client unchanged.
        /// </summary>
        protected virtual void FunOnCannonStarted(
            IKJSensorValueInfo pKJSensorValueInfo,
            DateTime pCannonTime,
            double CannonValue, KJAUserCannonPlanning pCannonPlan)
        {
            try
            {
                EVENT_ServerToClientSensorCannonStarted tHandler = null;
                // With no subscribers there is nothing to relay, so the sampling path is not
                // touched.
                if (HANDLER_CannonStarted == null)
                {
                    return;
                }
                else
                {
                    foreach (Delegate d in HANDLER_CannonStarted.GetInvocationList())
                    {
                        try
                        {
                            tHandler = (EVENT_ServerToClientSensorCannonStarted)d;
                            tHandler(pKJSensorValueInfo, pCannonTime, CannonValue, pCannonPlan);
                        }
                        catch (Exception err)
                        {
                            if (tHandler != null)
                            {
                                // The tHandler != null check covers a failure before the first
                                // assignment. Once it passes, the failed client is removed and the
                                // removal is logged at Information level.
                                HANDLER_CannonStarted -= tHandler;
                                MSRPDiagnostics.Instance.LogEvent(this, " 在放炮开始过中客户端退出连接:" + err.Message, System.Diagnostics.EventLogEntryType.Information);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(this, " 在放炮开始过中客户端退出连接发生错误:" + err.Message, System.Diagnostics.EventLogEntryType.Error);

                this.m_DataSamplingObj.PauseSampling();
                this.m_DataSamplingObj.ContinueSampling();
            }
        }

        /// <summary>
        /// Re-queries the index table into the shared static field. Because FunGetSensorIndexTab
        /// catches its own errors, a database failure sets the field to null and returns null
        /// rather than reaching the catch here.
        /// </summary>
        public DataTable FunReNewSensorIndex()
        {
            try
            {
                m_TabSensorIndex = FunGetSensorIndexTab(m_strMineCode, m_strGroupCode);
                return m_TabSensorIndex;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same reload pattern for the save-log table; a failed query leaves m_TabSaveLog null.
        /// </summary>
        public DataTable FunReNewSaveLogTab()
        {
            try
            {
                m_TabSaveLog = FunGetSensorSaveLogTab(m_strMineCode, m_strGroupCode);
                return m_TabSaveLog;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 由客户端触发，用于：开始进行数据的采集与保存（以前为构造函数直接进行调用采样，现在由客户端控制）
        /// </summary>
        /// <param name="KJDBType">数据库类型</param>
        public bool FunStartSampling(KJSystemDBType KJDBType)
        {

            try
            {
                // The sampling object is created once and reused, so KJDBType only takes effect on
                // the first call; later calls restart sampling on the existing object.
                if (this.m_DataSamplingObj == null)
                {
                    // Passes this object as the IKJADataPublisher together with the shared message
                    // path.
                    m_DataSamplingObj = new KJADataSampling(m_strMineCode, m_strGroupCode, KJDBType, this, this.m_ServerMessagePath);
                }

                m_DataSamplingObj.StartBaseSampling();
                return true;
            }
            catch (Exception err)
            {
                // Any failure, including one in StartBaseSampling, is logged in full and reported
                // to the caller as false instead of thrown.
                MSRPDiagnostics.Instance.LogEvent(this, err.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }
        /// <summary>
        /// 停止数据采样的接口
        /// </summary>
        public void FunStopSampling()
        {
            // Before FunStartSampling has run, m_DataSamplingObj is null. The resulting exception
            // is swallowed by the empty catch, so the call silently does nothing.
            try
            {
                this.m_DataSamplingObj.StopSampling();
                MSRPDiagnostics.Instance.LogEvent(this, "KJA数据服务被停止", System.Diagnostics.EventLogEntryType.Error);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Starts the check plan built in the constructor and returns its result. Returns false if
        /// the plan object is missing or StartCheck throws.
        /// </summary>
        public bool FunStartMoveInterv()
        {

            try
            {
                if (m_CheckDataInfo == null)
                {
                    return false;
                }

                return m_CheckDataInfo.StartCheck();

            }
            catch (Exception err)
            {

                MSRPDiagnostics.Instance.LogEvent(this, err.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return false;
            }
        }

        /// <summary>
        /// │1、各传感器数据发布接口（每秒更新的数据）
        /// │	1.1 参数：
        /// │			哈希表 采样时间、传感器代码:传感器数据(并按分类排序)
        /// │			哈希表 采样时间、传感器代码:（前端数据判别）
        /// │			哈希表 采样时间、传感器代码:传感器数据(原始、动态、静态分类)
        /// └─────────────────────────────────
        /// </summary>
        /// <param name="RemotingTable"></param>
        public void FunReleaseKJARealData(Hashtable RemotingTable)
        {
            // Receives one sampling cycle's hashtable and hands the same instance to every
            // subscribed client.
            try
            {

                BroadCastEventHandler tHandler = null;
                // No subscribers means the table is simply dropped.
                if (On_KJARealDataReleasetEvent == null)
                {
                    return;
                }
                else
                {
                    foreach (Delegate d in On_KJARealDataReleasetEvent.GetInvocationList())
                    {
                        try
                        {
                            tHandler = (BroadCastEventHandler)d;
                            tHandler(RemotingTable);
                        }
                        catch (Exception err)
                        {
                            if (tHandler != null)
                            {
                                // The failed client is logged at FailureAudit level before it is
                                // removed, so one dead client does not block delivery to the
                                // others.
                                MSRPDiagnostics.Instance.LogEvent(this, "在发布数据过程中客户端退出连接" + err.Message, System.Diagnostics.EventLogEntryType.FailureAudit);
                                On_KJARealDataReleasetEvent -= tHandler;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Only failures outside the per-client loop land here; sampling is then paused and
                // resumed as in the cannon relays.
                MSRPDiagnostics.Instance.LogEvent(this, "在客户端退数据发布时发生错误:" + err.Message, System.Diagnostics.EventLogEntryType.Error);
                this.m_DataSamplingObj.PauseSampling();
                this.m_DataSamplingObj.ContinueSampling();
            }
        }

        /// <summary>
        /// 取消本次的放炮
        /// </summary>
        /// <param name="strWKFaceCode"></param>
        public void FunCancelCurrentCannon(String strWKFaceCode)
        {
            // Sampling is paused while the message path clears the cannon for this working face
            // and is resumed afterwards. If FunSetCannonStop throws, the catch below resumes
            // sampling instead.
            try
            {
                this.m_DataSamplingObj.PauseSampling();
                this.m_ServerMessagePath.FunSetCannonStop(strWKFaceCode);

                MSRPDiagnostics.Instance.LogEvent(this, "客户端取消放炮", System.Diagnostics.EventLogEntryType.FailureAudit);
                this.m_DataSamplingObj.ContinueSampling();
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(this, "在客户端取消放炮中:" + err.Message, System.Diagnostics.EventLogEntryType.Error);
                // 采样未启动时没有采样对象，无需恢复
                if (this.m_DataSamplingObj != null)
                    this.m_DataSamplingObj.ContinueSampling();
            }
        }

        /// <summary>
        /// 这个由观察者进行控制的，当确认当前的放炮时，向采样端发出确认放炮的标识
        /// </summary>
        public void FunUserAffirmCurrentCannon(
            string strWKFaceCode,
            String strUserID)
        {
            // Same pause, act, resume bracket as the cancel method, with the confirmation sent
            // through the message path.
            try
            {

                //当确认放炮时，使采样暂停，等待采样确认（要处理异常操作）
                this.m_DataSamplingObj.PauseSampling();
                // The arguments go in the order user ID, then face code, which is the reverse of
                // this method's parameter order.
                this.m_ServerMessagePath.FunConfrimCannon(strUserID, strWKFaceCode);

                MSRPDiagnostics.Instance.LogEvent(this, "客户端确定放炮", System.Diagnostics.EventLogEntryType.SuccessAudit);

                this.m_DataSamplingObj.ContinueSampling();
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(this, "在客户端确认放炮中:" + err.Message, System.Diagnostics.EventLogEntryType.Error);
                // 采样未启动时没有采样对象，无需恢复
                if (this.m_DataSamplingObj != null)
                    this.m_DataSamplingObj.ContinueSampling();
            }
        }

        /// <summary>
        /// 通过传感器索引表中的数据生成采样点所对应的类
        /// </summary>
        /// <param name="strMineCode"></param>
        /// <param name="strGroupCode"></param>
        /// <returns></returns>
        public static SortedList<string, KJASensorSettingInfo> FunGetSensorIndexObjInfo(String strMineCode, String strGroupCode)
        {

            // Builds one settings object per index row, keyed and ordered by sensor code. The
            // result is empty when the table is missing or has no rows, and null only when an
            // exception occurs.
            try
            {
                SortedList<string, KJASensorSettingInfo> oSortSensorList = new SortedList<string, KJASensorSettingInfo>();

                DataTable t_SensorIndexTabel = FunGetSensorIndexTab(strMineCode, strGroupCode);

                // FunGetSensorIndexTab returns null on a database error, so that case also yields
                // an empty list rather than null.
                if (t_SensorIndexTabel == null || t_SensorIndexTabel.Rows.Count < 1)
                    return oSortSensorList;

                for (int iIndex = 0; iIndex < t_SensorIndexTabel.Rows.Count; iIndex++)
                {
                    // A DBNull code becomes an empty-string key, because DBNull.ToString returns
                    // "".
                    string scode = t_SensorIndexTabel.Rows[iIndex]["SensorCode"].ToString();
                    KJASensorSettingInfo oSensor = new KJASensorSettingInfo(scode, strGroupCode, strMineCode);
                    oSensor.FunSetSensorProByTableRow(t_SensorIndexTabel.Rows[iIndex]);
                    // SortedList.Add throws on a duplicate key. Two rows with the same SensorCode
                    // therefore make the whole method return null through the catch, not a partial
                    // list.
                    oSortSensorList.Add(scode, oSensor);
                }

                return oSortSensorList;
            }
            catch
            {
                return null;
            }
        }

        public static String FunKJARemoteObjToString()
        {
            return ("KJADataServer");
        }




        /// <summary>
        /// A null lease means the remoting infrastructure never expires this object, so it lives as
        /// long as its application domain.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// 服务端远程服务的启动入口，当前直接返回成功
        /// </summary>
        public bool FunStartServer()
        {
            try
            {
                return true;
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(this, err.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return false;
            }
        }


        /// <summary>
        /// 获取传感器索引表数据
        /// </summary>
        /// <returns></returns>
        public static DataTable FunGetSensorIndexTab(String strMineCode, String strGroupCode)
        {
            // Reads every column of the index table, whose name is built from the mine and group
            // codes. The using block disposes the connection on both success and failure. Because
            // the method is static, errors are logged with a null source and null is returned.
            try
            {
                System.Data.SqlClient.SqlConnection oOriginalSystemDB = new System.Data.SqlClient.SqlConnection(MSRPKJAConnInfo.KJAConnString);
                string strSql = "SELECT * FROM "+
                    KJAZipClassName.GetFullTableName(EnumTableName.CSensorIndex,strMineCode,strGroupCode);
                using (oOriginalSystemDB)
                {
                    oOriginalSystemDB.Open();
                    SqlDataAdapter MyDataAdapter = new SqlDataAdapter(strSql, oOriginalSystemDB);
                    DataSet t_IndexDS = new DataSet();
                    MyDataAdapter.Fill(t_IndexDS, "SensorIndexTab");
                    // The table is detached from the connection once filled, so it stays usable
                    // after the connection is disposed.
                    DataTable t_SensorTabel = t_IndexDS.Tables["SensorIndexTab"];
                    oOriginalSystemDB.Close();
                    return t_SensorTabel;
                }
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(null, err.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return null;
            }

        }
        /// <summary>
        /// 获取保存日志信息
        /// </summary>
        /// <returns></returns>
        private DataTable FunGetSensorSaveLogTab(String strMineCode, String strGroupCode)
        {
            // Same query pattern as FunGetSensorIndexTab, applied to the save-log table. Because
            // this is an instance method, errors are logged against this object before returning
            // null.
            try
            {
                System.Data.SqlClient.SqlConnection oOriginalSystemDB = new System.Data.SqlClient.SqlConnection(MSRPKJAConnInfo.KJAConnString);
                string strSql = "SELECT * FROM "+
                    KJAZipClassName.GetFullTableName(EnumTableName.CSensorSaveLog,strMineCode,strGroupCode);
                using (oOriginalSystemDB)
                {
                    oOriginalSystemDB.Open();
                    SqlDataAdapter MyDataAdapter = new SqlDataAdapter(strSql,
                        oOriginalSystemDB);
                    DataSet t_IndexDS = new DataSet();
                    MyDataAdapter.Fill(t_IndexDS, "SaveLog");
                    DataTable t_SensorTabel = t_IndexDS.Tables["SaveLog"];
                    oOriginalSystemDB.Close();
                    return t_SensorTabel;
                }
            }
            catch (Exception err)
            {
                MSRPDiagnostics.Instance.LogEvent(this, "获取保存日志中：" + err.ToString(), System.Diagnostics.EventLogEntryType.Error);

                return null;
            }

        }
    }
}
