/*
 * Keeps a rolling one-hour window of readings for one sensor and derives its mean and a dispersion
 * ratio (sample standard deviation divided by the mean) from it, and separately fans server-side
 * blasting and sensor-data notifications out to subscribers. KJASensorKvValue is fed by
 * FunAddData, which seeds an empty window from the history table through FunGetSensorValueDB,
 * trims points more than an hour old, appends the new reading and recomputes the mean that
 * FunGetKvValue later reuses, so readings must be added before the value means anything.
 * KJAServerMessagePath raises each of its events the same way: it snapshots the subscriber list,
 * calls each handler in turn, and unsubscribes any handler that throws.
 */
using System;
using System.Collections;
using IXVOTEC.MSRP.KJACommon;
using System.Data.SqlClient;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 传感Ｋｖ值
    /// </summary>
    [Serializable]
    public class KJASensorKvValue
    {
        #region 变量
        /// <summary>
        /// Together with the mine and group codes, this selects the history table that
        /// FunGetSensorValueDB reads.
        /// </summary>
        private string m_strSensorCode = "";
        #endregion

        #region 属性
        /// <summary>
        /// Changing the code after readings were added does not clear the window, so it keeps the
        /// points gathered under the previous code.
        /// </summary>
        public string ProStrSensorCode
        {
            set { m_strSensorCode = value; }
            get { return m_strSensorCode; }
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// Only stores the three codes; no database access happens until the first FunAddData call.
        /// </summary>
        public KJASensorKvValue(string strSensorCode, string strMineCode, string strGroupCode)
        {
            m_strSensorCode = strSensorCode;
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
        }
        #endregion

        #region 操作方法

        /// <summary>
        /// 添加添加传感器值
        /// </summary>
        /// <param name="pDateTime"></param>
        /// <param name="pDateValue"></param>
        public void FunAddData(System.DateTime pDateTime, float pDateValue)
        {
            IKJAPoint pKJAPoint = new KJAPoint();
            pKJAPoint.ProDataTimeValue = pDateTime;
            pKJAPoint.ProSensorValue = pDateValue;
            
            // An empty window is seeded with history rows from the hour before pDateTime. Because
            // the window is never empty after an add, this runs only on the first call for an
            // instance. If the query fails the list comes back empty and the window starts with
            // just the new reading.
            if (m_DataList.Count < 1)
                m_DataList = FunGetSensorValueDB(pDateTime);
            // Drops points from the front while they are more than one hour older than the new
            // reading, stopping at the first one still inside. This relies on the front holding
            // the oldest point, which holds when readings arrive in time order. Example: with a
            // new reading at 10:30, a point at 9:29 goes (9:29 + 1h = 10:29 < 10:30) but one at
            // 9:30 stays.
            while (m_DataList.Count > 0)
            {
                IKJAPoint tempPoint = (IKJAPoint)m_DataList[0];
                if (tempPoint.ProDataTimeValue.AddHours(1) < pDateTime) m_DataList.RemoveAt(0);
                else break;
            }
            // Appended after trimming, so the window ends with this reading even if its time is
            // earlier than points already held.
            m_DataList.Add(pKJAPoint);
            // 均值取窗口内全部点（含从数据库装入的点）
            m_pTotalAvg = 0;
            foreach (IKJAPoint tempAvgPoint in m_DataList)
            {
                m_pTotalAvg += tempAvgPoint.ProSensorValue;
            }
            // Count is at least one here because of the Add above, so the division is defined.
            // Example: readings 2 and 4 give a mean of 3.
            m_pTotalAvg = m_pTotalAvg / m_DataList.Count;
            // Records the oldest point still in the window.
            m_pInitKJAPoint = (IKJAPoint)m_DataList[0];
            
        }

       /// <summary>
        ///  获取数据库中的数值
       /// </summary>
       /// <param name="pDataTime"></param>
        /// <returns></returns>
        private ArrayList FunGetSensorValueDB(System.DateTime pDataTime)
        {
            // Connection and query failures leave this list empty, because the outer catch
            // discards them.
            ArrayList pArrList = new ArrayList();

            SqlConnection myHisConn = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
            // 创建SQL命令字符串
            string MyHisSQLString = "SELECT DataValue,RecTime FROM " + KJAZipClassName.GetFullTableName(EnumTableName.tSensorValueHis, m_strMineCode, m_strGroupCode, m_strSensorCode)
                + " WHERE RecTime<@EndTime AND RecTime>@StartTime ORDER BY RecTime ASC";
                
            try
            {
                // Disposing the connection at the end of the block closes it even when reading
                // throws.
                using (myHisConn)
                {
                    myHisConn.Open();
                    SqlCommand myCommand = new SqlCommand(MyHisSQLString, myHisConn);
                    // Both bounds are exclusive, so a row stamped exactly at pDateTime or exactly
                    // one hour earlier is not loaded; rows come back oldest first, matching the
                    // order FunAddData trims from.
                    myCommand.Parameters.AddWithValue("@EndTime", pDataTime);
                    myCommand.Parameters.AddWithValue("@StartTime", pDataTime.AddHours(-1));
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        IKJAPoint pKJAPoint = new KJAPoint();
                        // A row whose time or value cannot be converted is skipped on its own, and
                        // the remaining rows still load.
                        try
                        {
                            pKJAPoint.ProDataTimeValue = System.Convert.ToDateTime(myReader["RecTime"].ToString());
                            string strValue = myReader["DataValue"].ToString();
                            // An empty DataValue, which is also what a database NULL turns into
                            // through ToString, is read as 0 and still counts toward the mean.
                            if (strValue == "") strValue = "0";
                            pKJAPoint.ProSensorValue = System.Convert.ToSingle(strValue);
                            pArrList.Add(pKJAPoint);
                        }
                        catch
                        {
                        }
                    }
                    myHisConn.Close();
                }
            }
            catch
            {
            }
            return pArrList;
        }

        /// <summary>
        /// 获取传感器Kj值
        /// </summary>
        public double FunGetKvValue()
        {
            // -1 is the failure result, returned when fewer than two points, a zero mean or an
            // exception prevent a real value.
            double pkj = -1;
            double pTotalSquare = 0;
            int pCount = m_DataList.Count;

            try
            {
                // Sums squared deviations from the mean stored by the last FunAddData; that mean
                // matches the current list because only FunAddData changes either. Example:
                // readings 2 and 4 with mean 3 give 1 + 1 = 2, so the result is sqrt(2 / 1) / 3 ≈
                // 0.471.
                for (int i = 0; i < m_DataList.Count; i++)
                {
                    IKJAPoint pCurrentKJAPoint = (IKJAPoint)m_DataList[i];
                    float pCurrentValue = pCurrentKJAPoint.ProSensorValue;
                    pTotalSquare += (pCurrentValue - m_pTotalAvg) * (pCurrentValue - m_pTotalAvg);
                }
                // Floating-point division does not throw: one point or a zero mean gives NaN or
                // infinity, which is the failure value -1 as well.
                pkj = Math.Sqrt(pTotalSquare / (pCount - 1)) / m_pTotalAvg;
                if (double.IsNaN(pkj) || double.IsInfinity(pkj))
                    pkj = -1;
            }
            catch
            {
                pkj = -1;
            }
            return pkj;
        }

        #endregion

        #region 私有定义

        /// <summary>
        /// Readings from the last hour as IKJAPoint objects, oldest first; replaced by the database
        /// list on the first add.
        /// </summary>
        private System.Collections.ArrayList m_DataList = new System.Collections.ArrayList();
        private IKJAPoint m_pInitKJAPoint;
        /// <summary>
        /// Mean of the window as of the last FunAddData; 0 until then.
        /// </summary>
        private double m_pTotalAvg = 0;
        private string m_strMineCode = "";
        private string m_strGroupCode = "";

        #endregion


        /// <summary>
        /// Returns 0 before the first reading has been added.
        /// </summary>
        public double ProTotalAvg
        {
            get { return m_pTotalAvg; }
        }

        /// <summary>
        /// Gives the same number as FunGetKvValue, which already returns -1 instead of throwing;
        /// the extra catch also yields -1.
        /// </summary>
        public double ProGetKv
        {
            get
            {
                double tempGetKv = -1;
                try
                {
                    tempGetKv = FunGetKvValue();
                }
                catch
                {

                    tempGetKv = -1;
                }
                return tempGetKv;
            }
        }
    }


    /// <summary>
    /// Serves as an event hub: components subscribe through the five events, and each Fun* method
    /// raises one of them with its arguments.
    /// </summary>
    class KJAServerMessagePath : IKJAServerMessagePath
    {
        /// <summary>
        /// NonSerialized keeps this subscriber list out of any serialization of the object; the
        /// custom add and remove accessors below change this field directly.
        /// </summary>
        [field:NonSerialized()]
        private EVENT_ServerCaculateCannonStart ev_ServerCaculateCannonStart;
        /// <summary>
        /// 服务器处理爆破开始的通知
        /// </summary>
        public event EVENT_ServerCaculateCannonStart HANDLER_CannonStarted
        {
            add { ev_ServerCaculateCannonStart += value; }
            remove { ev_ServerCaculateCannonStart -= value; }
        }

        [field: NonSerialized()]
        private EVENT_ServerCaculateCannonEnd ev_ServerCaculateCannonEnd;
        /// <summary>
        /// 服务器处理爆破结束的通知
        /// </summary>
        public event EVENT_ServerCaculateCannonEnd HANDLER_CannonEnded
        {
            add { ev_ServerCaculateCannonEnd += value; }
            remove { ev_ServerCaculateCannonEnd -= value; }
        }

        [field: NonSerialized()]
        private EVENT_ServerBroadCastData ev_ServerBroadCastData;
        /// <summary>
        /// 服务器广播传感器数据
        /// </summary>
        public event EVENT_ServerBroadCastData HANDLER_ServerBoardCastData
        {
            add { ev_ServerBroadCastData += value; }
            remove { ev_ServerBroadCastData -= value; }
        }

        [field: NonSerialized()]
        private EVENT_ClientStopCannon ev_ClientStopCannon;
        /// <summary>
        /// 强制用户进行结算
        /// </summary>
        public event EVENT_ClientStopCannon HANDLER_ClientStopCannon
        {
            add { ev_ClientStopCannon += value; }
            remove { ev_ClientStopCannon -= value; }
        }

        [field: NonSerialized()]
        private EVENT_ClientConfireCannon ev_ClientConfireCannon;
        /// <summary>
        /// 确认爆破
        /// </summary>
        public event EVENT_ClientConfireCannon HANDLER_UserConfirmCannon
        {
            add { ev_ClientConfireCannon += value; }
            remove { ev_ClientConfireCannon -= value; }
        }

        /// <summary>
        /// 服务器广播传感器数据
        /// </summary>
        /// <param name="SensorValue"></param>
        public void FunBroadCastSensorData(IKJSensorValueInfo pKJSensorValueInfo, DateTime RecTime, double SensorValue)
        {
            try
            {
                // Copies the invocation list first, so handlers can be removed inside the loop
                // without disturbing the iteration; each subscriber is called in turn.
                if (ev_ServerBroadCastData != null)
                {
                    System.Delegate[] tInvocationList = ev_ServerBroadCastData.GetInvocationList();
                    for (int i = 0; i < tInvocationList.Length; i++)
                    {
                        System.Delegate tDelegate = tInvocationList[i];
                        try
                        {
                            EVENT_ServerBroadCastData tHandler = (EVENT_ServerBroadCastData)tDelegate;
                            tHandler(pKJSensorValueInfo, RecTime, SensorValue);
                        }
                        catch
                        {
                            // A handler that throws is unsubscribed for good and the remaining
                            // handlers still run; the caller never sees the exception.
                            if (ev_ServerBroadCastData != null)
                            {
                                ev_ServerBroadCastData -= (EVENT_ServerBroadCastData)tDelegate;
                            }
                            continue;
                        }
                    }
                }
            }
            catch
            { 
            }
        }
 
        /// <summary>
        /// 客户爆破结束
        /// </summary>
        /// <param name="pKJSensorValueInfo"></param>
        /// <param name="pCurrentCannonInfo"></param>
        public void FunSetCannonEnd(IKJSensorValueInfo pKJSensorValueInfo, KJACannonInfo pCurrentCannonInfo)
        {
            try
            {
                if (ev_ServerCaculateCannonEnd != null)
                {
                    // Same fan-out as the broadcast: a throwing handler is removed and the rest
                    // are still called. With no subscribers nothing happens.
                    System.Delegate[] tInvocationList = ev_ServerCaculateCannonEnd.GetInvocationList();
                    for (int i = 0; i < tInvocationList.Length; i++)
                    {
                        System.Delegate tDelegate = tInvocationList[i];
                        try
                        {
                            EVENT_ServerCaculateCannonEnd tHandler = (EVENT_ServerCaculateCannonEnd)tDelegate;
                            tHandler(pKJSensorValueInfo, pCurrentCannonInfo);
                        }
                        catch
                        {
                            if (ev_ServerCaculateCannonEnd != null)
                            {
                                ev_ServerCaculateCannonEnd -= (EVENT_ServerCaculateCannonEnd)tDelegate;
                            }
                            continue;
                        }
                    }
                }
            }
            catch
            { 
            }
        }

        /// <summary>
        /// 强制用户进行结算
        /// </summary>
        /// <param name="strWKFaceCode"></param>
        public void FunSetCannonStop(string strWKFaceCode)
        {
            try
            {
                if (ev_ClientStopCannon != null)
                {
                    System.Delegate[] tInvocationList = ev_ClientStopCannon.GetInvocationList();
                    for (int i = 0; i < tInvocationList.Length; i++)
                    {
                        System.Delegate tDelegate = tInvocationList[i];
                        try
                        {
                            EVENT_ClientStopCannon tHandler = (EVENT_ClientStopCannon)tDelegate;
                            // Each subscriber receives the face code exactly as passed in.
                            tHandler(strWKFaceCode);
                        }
                        catch
                        {
                            if (ev_ClientStopCannon != null)
                            {
                                ev_ClientStopCannon -= (EVENT_ClientStopCannon)tDelegate;
                            }
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 客户确认爆破
        /// </summary>
        public void FunConfrimCannon(string strUserID, string strWKFaceID)
        {
            try
            {
                if (ev_ClientConfireCannon != null)
                {
                    System.Delegate[] tInvocationList = ev_ClientConfireCannon.GetInvocationList();
                    for (int i = 0; i < tInvocationList.Length; i++)
                    {
                        System.Delegate tDelegate = tInvocationList[i];
                        try
                        {
                            EVENT_ClientConfireCannon tHandler = (EVENT_ClientConfireCannon)tDelegate;
                            // Handlers receive the face ID first and the user ID second, the
                            // reverse of this method's parameter order.
                            tHandler(strWKFaceID, strUserID);
                        }
                        catch
                        {
                            if (ev_ClientConfireCannon != null)
                            {
                                ev_ClientConfireCannon -= (EVENT_ClientConfireCannon)tDelegate;
                            }
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 设置爆破开始
        /// </summary>
        /// <param name="pKJSensorValueInfo"></param>
        /// <param name="pCannonTime"></param>
        /// <param name="CannonValue"></param>
        public void FunSetCannonStart(IKJSensorValueInfo pKJSensorValueInfo, DateTime pCannonTime, double CannonValue,KJAUserCannonPlanning pUserCannonPlan)
        {
            try
            {
                if (ev_ServerCaculateCannonStart != null)
                {
                    System.Delegate[] tInvocationList = ev_ServerCaculateCannonStart.GetInvocationList();
                    for (int i = 0; i < tInvocationList.Length; i++)
                    {
                        System.Delegate tDelegate = tInvocationList[i];
                        try
                        {
                            EVENT_ServerCaculateCannonStart tHandler = (EVENT_ServerCaculateCannonStart)tDelegate;
                            // All four values are passed through unchanged; a handler that throws
                            // loses its subscription to later start notifications.
                            tHandler(pKJSensorValueInfo, pCannonTime, CannonValue, pUserCannonPlan);
                        }
                        catch
                        {
                            if (ev_ServerCaculateCannonStart != null)
                            {
                                ev_ServerCaculateCannonStart -= (EVENT_ServerCaculateCannonStart)tDelegate;
                            }
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
