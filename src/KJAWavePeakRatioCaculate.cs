/*
 * Watches one sensor's readings for a blast and, when a blast ends, compares it with the previous
 * one. FunAddValue is the entry point. Before a start it passes each reading to FunIsCannonStart,
 * which builds a time-keyed buffer until it sees a rising pattern; after the start it appends
 * readings until FunIsCannonEnd sees the values settle. A finished blast whose buffered maximum
 * reaches the top flag gets an end point and a length, is saved through KJACannonInfo and reported
 * to the message path. If an earlier blast exists, FunSaveWavePeakRatioInfo and FunCaculateRatio
 * compare the two and store the result. Cancel and confirm events from the message path change the
 * current blast between calls, and the flags, the buffer and the pending end point carry state
 * from one call to the next.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;


namespace IXVOTEC.MSRP.KJADataSampling
{
    [Serializable]
	class KJAWavePeakRatioCaculate
    {
        #region Member
        private string m_strSensorCode;
        private string m_strMineCode;
        private string m_strGroupCode;

        /// <summary>
        /// Replaced at each detected start and kept after the blast ends or is cancelled, so
        /// ProGetCurrentCannoInfo still returns that blast while the detector is idle.
        /// </summary>
        private KJACannonInfo m_KJACannonInfo;
        /// <summary>
        /// Holds the last blast that ended and passed the top flag. It is null until the first such
        /// blast, so that first blast only becomes the reference and produces no ratio.
        /// </summary>
        private KJACannonInfo m_LastCannonInfo;
        /// <summary>
        /// The reading where an end was first suspected. It moves forward on every rise, and the
        /// end is timed from it.
        /// </summary>
        private IKJAPoint m_TempCannonEndPnt;

        /// <summary>
        /// Supplies the start, end and top flags and the ratio limits used by every check below.
        /// </summary>
        private KJACannonCaculateParameter m_WavPeakParaInfo;
        /// <summary>
        /// Keyed by reading time, so the buffer stays in time order and GetByIndex(0) is always the
        /// earliest point; two readings with the same time are never both stored. Before a start it
        /// holds candidate start points, and afterwards it holds the blast's readings.
        /// </summary>
        private SortedList m_SensorValueCol = new SortedList();
        /// <summary>
        /// True from a detected start until the blast ends, is cancelled or fails. The cancel and
        /// confirm handlers act only while it is true.
        /// </summary>
        private bool m_IsCannonStart = false;
        private bool m_IsCannonEnd = false;
        private bool m_IsCannonCancel = false;
        /// <summary>
        /// Set when a reading rises far enough above the first buffered point inside the start
        /// interval. A start needs this flag and then enough elapsed time.
        /// </summary>
        private bool m_IsGetFlagValue = false;

        private WKFaceInfo m_WKFaceInfo;
        private IKJSensorValueInfo m_KJSensorValueInfo;

        private IKJAServerMessagePath m_ServerMessagePath;

        /// <summary>
        /// -1 means no ratio; both ratios are reset to -1 at the top of every FunAddValue call.
        /// </summary>
        private float m_PeakRatio = -1;
        private float m_WidthRatio = -1;
        #endregion

        #region Construct
		public KJAWavePeakRatioCaculate(IKJSensorValueInfo pSensorValueInfo,string strMineCode,string strGroupCode,KJACannonCaculateParameter KJACannonParaInfo,IKJAServerMessagePath pServerMessagePath)
		{
            m_strSensorCode = pSensorValueInfo.GetSensorCode;
            
            // This sensor object is passed with every start and end report to the message path.
            m_KJSensorValueInfo = pSensorValueInfo;
            m_strMineCode = strMineCode;
            m_strGroupCode = strGroupCode;
            this.m_WavPeakParaInfo = KJACannonParaInfo;
            m_ServerMessagePath = pServerMessagePath;

            // The face ID derived here is what the cancel, confirm, plan and dig-log lookups match
            // on.
            this.m_WKFaceInfo = new WKFaceInfo(m_strSensorCode,EnuSensorType.WKFace,true);
            // The subscriptions are never removed, so the message path keeps this object alive for
            // as long as the path itself lives.
            m_ServerMessagePath.HANDLER_ClientStopCannon += new EVENT_ClientStopCannon(this.FunOnClientCancelCannon);
            m_ServerMessagePath.HANDLER_UserConfirmCannon += new EVENT_ClientConfireCannon(this.FunOnUserConfirmCannon);
		}
        #endregion

        #region Method

        public KJACannonInfo ProGetCurrentCannoInfo
        {
            get
            {
                return m_KJACannonInfo;
            }
        }
        public KJACannonInfo ProGetLastCannoInfo
        {
            get
            {
                return this.m_LastCannonInfo;
            }
        }
        public float ProPeakRatio
        {
            get
            {
                return this.m_PeakRatio;
            }
        }
        public float ProWidthRatio
        {
            get
            {
                return this.m_WidthRatio;
            }
        }

        /// <summary>
        /// A cancel only sets a flag, which FunAddValue acts on at the next reading. A cancel for
        /// another face, or one that arrives while no blast is in progress, is dropped rather than
        /// remembered.
        /// </summary>
        private void FunOnClientCancelCannon(string WKFaceCode)
        {
            if (this.m_WKFaceInfo.ProWKFaceID == WKFaceCode && m_IsCannonStart)
            {
                m_IsCannonCancel = true;
            }
        }


        /// <summary>
        /// 井下确认：把确认的用户记到本工作面正在进行的放炮上，其它工作面或没有放炮时不处理
        /// </summary>
        private void FunOnUserConfirmCannon(string strWKFaceID, string strUserName)
        {
            if (this.m_WKFaceInfo.ProWKFaceID == strWKFaceID && m_IsCannonStart)
            {
                // The confirmed name replaces any user taken from a plan at the start, and it is
                // saved only if it arrives before the blast ends.
                this.m_KJACannonInfo.ProConfirmUserID = strUserName;
            }
        }

        /// <summary>
        /// 返回是否有放炮引起的新的比值
        /// </summary>
        public bool FunAddValue(DateTime ValueTime, float DataValue)
        {
            IKJAPoint newPoint = new KJAPoint();
            bool bDataOver = false;
            try
            {
                // Because of this reset, ProPeakRatio and ProWidthRatio hold values only right
                // after the call that finished a blast and had an earlier blast to compare.
                this.m_PeakRatio = -1;
                this.m_WidthRatio = -1;
                newPoint.ProDataTimeValue = ValueTime;
                newPoint.ProSensorValue = DataValue;
                if(!this.m_IsCannonStart)
                {
                    // Until a start is found, each reading goes to the start detector, which
                    // manages the buffer itself. The call that detects the start still returns
                    // false.
                    m_IsCannonStart = FunIsCannonStart(newPoint, ref m_SensorValueCol);
                    if (m_IsCannonStart)
                    {
                        // The earliest buffered point, not the current reading, becomes the start
                        // point, so the blast is dated from where the rise began.
                        IKJAPoint FirstCannonPnt = (IKJAPoint)m_SensorValueCol.GetByIndex(0);
                        try
                        {
                            this.m_KJACannonInfo = new KJACannonInfo(this.m_strSensorCode,this.m_strMineCode,this.m_strGroupCode);
                            this.m_KJACannonInfo.ProCannonStartPnt = FirstCannonPnt;
                            KJAUserCannonPlanning aUserPlanning = new KJAUserCannonPlanning(this.m_WKFaceInfo.ProWKFaceID);
                            // A plan exists when its ID is not -1, and it is marked used either
                            // way. Its user and ID are attached only if it was created less than
                            // its effect interval in hours before the current reading. For
                            // example, with a plan created at 08:00 and an interval of 2, a
                            // reading at 09:30 attaches it and a reading at 10:30 does not.
                            if (aUserPlanning.ProPlanningID != -1)
                            {
                                if (aUserPlanning.ProPlanningCreateTime.AddHours(aUserPlanning.ProPlanningEffectTimeInterv) > newPoint.ProDataTimeValue)
                                {
                                    aUserPlanning.FunSetThisPlanUsed();
                                    this.m_KJACannonInfo.ProConfirmUserID = aUserPlanning.ProUserID;
                                    this.m_KJACannonInfo.ProCannonPlanID = aUserPlanning.ProPlanningID;
                                    this.m_KJACannonInfo.ProCannonPlanStartTime = FirstCannonPnt.ProDataTimeValue;
                                }
                                else
                                {
                                    aUserPlanning.FunSetThisPlanUsed();
                                    m_KJACannonInfo.ProCannonPlanStartTime = FirstCannonPnt.ProDataTimeValue;
                                }
                            }
                            else
                            {
                                this.m_KJACannonInfo.ProCannonPlanStartTime = FirstCannonPnt.ProDataTimeValue;
                            }
                            
                            // The start is reported with the first point's time but the current
                            // reading's value, along with the plan object whether or not the plan
                            // was attached.
                            this.m_ServerMessagePath.FunSetCannonStart(this.m_KJSensorValueInfo, FirstCannonPnt.ProDataTimeValue, newPoint.ProSensorValue, aUserPlanning);
                        }
                        catch (Exception ex)
                        {
                            // 放炮开始没有上报时不再跟踪本次放炮，重新判断开始
                            MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "在放炮开始处理中:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                            this.m_SensorValueCol.Clear();
                            this.m_IsCannonStart = false;
                        }
                    }
                    return false;
                }
                try
                {
                    // The cancel check runs before end detection, so a cancelled blast is never
                    // saved and m_LastCannonInfo keeps the earlier blast. The buffer is not
                    // cleared here; the pending end point is, so the next blast's end is timed
                    // from its own points.
                    if (this.m_IsCannonCancel)
                    {
                        this.m_IsCannonStart = false;
                        this.m_IsCannonEnd =false;
                        this.m_IsCannonCancel = false;
                        this.m_TempCannonEndPnt = null;
                        this.m_ServerMessagePath.FunSetCannonEnd((KJSensorValueInfo)this.m_KJSensorValueInfo, null);
                        return false;
                    }
                }
                catch
                {

                }

                // A reading whose time is already buffered (the KJ value was not renewed since
                // the last sample) is skipped, as FunIsCannonStart skips it before the start.
                if (m_SensorValueCol.ContainsKey(newPoint.ProDataTimeValue))
                {
                    return false;
                }
                // The reading that ends the blast is not added to the buffer; it becomes the end
                // point instead.
                m_IsCannonEnd = FunIsCannonEnd(newPoint,m_SensorValueCol);
                
                if (!m_IsCannonEnd)
                {
                    // Readings during a blast go into the buffer, including those after a pending
                    // end point, so the end check can compare each reading with the latest one.
                    m_SensorValueCol.Add(newPoint.ProDataTimeValue, newPoint);
                    return false;
                }
                else
                {
                    // The buffered maximum only decides whether this was a real blast. The peak
                    // saved with the blast comes from the query the end-point setter runs over the
                    // open interval from start to end.
                    IKJAPoint FlagMaxPoint = this.FunGetExistPntMaxValue(m_SensorValueCol);
                    if(FlagMaxPoint.ProSensorValue < this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProTopPntFlag)
                    {
                        //放炮未结束，值只是一个干扰峰。
                        try
                        {
                            // Unlike a cancel, this case reports the end with the blast object.
                            // That blast is neither saved nor kept as the previous blast.
                            this.m_ServerMessagePath.FunSetCannonEnd(this.m_KJSensorValueInfo,this.m_KJACannonInfo);
                        }
                        catch
                        {
                        }
                        this.m_SensorValueCol.Clear();
                        this.m_IsCannonStart = false;
                        this.m_IsCannonEnd = false;
                        return false;
                    }

                    // Setting the end point runs the peak query, so this must come before the save
                    // and the ratio step, which both read the peak.
                    this.m_KJACannonInfo.ProCannonEndPnt = newPoint;
                    this.m_KJACannonInfo.ProCannonLenth = this.FunGetLenth();
                    // The save's result is ignored; the blast is still reported and used for
                    // ratios even if it was not written.
                    this.m_KJACannonInfo.FunSaveCannonInfoToDB();
                    try
                    {
                        this.m_ServerMessagePath.FunSetCannonEnd(this.m_KJSensorValueInfo, this.m_KJACannonInfo);
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (m_LastCannonInfo != null)
                        {
                            // The ratio is computed and stored only when an earlier blast exists.
                            // bDataOver takes its over-limit result and becomes this call's return
                            // value.
                            this.FunSaveWavePeakRatioInfo(this.m_KJACannonInfo, this.m_LastCannonInfo, this.m_WavPeakParaInfo, ref m_PeakRatio, ref m_WidthRatio, out bDataOver);
                        }
                    }
                    catch
                    {
                    }
                    if (this.m_KJACannonInfo != null)
                    {
                        // The finished blast becomes the reference for the next one whether or not
                        // the ratio step succeeded.
                        this.m_LastCannonInfo = this.m_KJACannonInfo;
                    }
                    
                    // Clearing the buffer here means the next start search begins empty, so the
                    // next reading is kept only if it reaches 0.12.
                    this.m_SensorValueCol.Clear();
                    this.m_IsCannonStart = false;
                    this.m_IsCannonEnd = false;
                }
                // True only for a finished blast that had a predecessor and whose ratios fell
                // outside their limits.
                return bDataOver;

                

            }
            catch (Exception ex)
            {
                // Any failure is logged and resets to idle. A blast in progress is reported as
                // ended without being saved; the buffered points are lost, but m_LastCannonInfo
                // is kept.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "在放炮计算中:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                if (this.m_IsCannonStart)
                {
                    this.m_ServerMessagePath.FunSetCannonEnd(this.m_KJSensorValueInfo, null);
                }
                this.m_SensorValueCol.Clear();
                this.m_IsCannonStart = false;
                this.m_IsCannonEnd = false;
                this.m_TempCannonEndPnt = null;
                return false;
            }
            
        }

        /// <summary>
        /// 获取已存在的数值中的峰值。
        /// </summary>
        private IKJAPoint FunGetExistPntMaxValue(SortedList ExistPntCol)
        {
            try
            {
                // Scans in time order and keeps the earliest point on ties, since only a strictly
                // greater value replaces it. An empty buffer makes GetByIndex throw, and null is
                // returned.
                IKJAPoint outPoint = (IKJAPoint)ExistPntCol.GetByIndex(0);
                double MaxValue = outPoint.ProSensorValue;
                for (int i = 1; i < ExistPntCol.Count; i++)
                {
                    IKJAPoint TestPoint = (IKJAPoint)ExistPntCol.GetByIndex(i);
                    if (TestPoint.ProSensorValue > MaxValue)
                    {
                        outPoint = TestPoint;
                        MaxValue = outPoint.ProSensorValue;
                    }
                }
                return outPoint;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// The peak ratio is (new peak / new length) / (old peak / old length). For example, a new
        /// peak of 0.8 over length 2 and an old peak of 0.5 over length 2.5 give 0.4 / 0.2 = 2.0.
        /// The width ratio is the new width over the old width. Both must lie within their
        /// inclusive min and max. The outputs are written before the checks, so they hold the
        /// ratios even when false is returned.
        /// </summary>
        public bool FunCaculateRatio(KJACannonInfo NewCannnoInfo, KJACannonInfo OldCannonInfo,KJACannonCaculateParameter pParaInfo,ref float outPeakRatio,ref float outWidthRatio)
        {
            try
            {
                float ThisRatio = (float)((NewCannnoInfo.ProPeakValuePnt.ProSensorValue / NewCannnoInfo.ProLenth) / (OldCannonInfo.ProPeakValuePnt.ProSensorValue / OldCannonInfo.ProLenth));
                float ThisWidthRatio = (float)(NewCannnoInfo.FunGetWavWidth() / OldCannonInfo.FunGetWavWidth());
                outPeakRatio = ThisRatio;
                outWidthRatio = ThisWidthRatio;
                // These are float divisions. A zero divisor gives infinity, which fails the max
                // check; when both parts are zero the result is NaN, which passes both checks
                // because every comparison with NaN is false.
                if (ThisRatio > pParaInfo.ProWavPeakRatioMaxValue || ThisRatio < pParaInfo.ProWavPeakRatioMinValue)
                {
                    return false;
                }
                if (ThisWidthRatio > pParaInfo.ProWavWithRatioMaxValue || ThisWidthRatio < pParaInfo.ProWavWithRatioMinValue)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                // Only a thrown failure, such as a missing point or peak, reaches here. It gives
                // -1 for both outputs, the same value as when no ratio exists.
                outPeakRatio = -1.0f;
                outWidthRatio = -1.0f;
                return false;
            }
            
        }

        private float FunGetLenth()
        {
            SqlConnection aConnection = new  SqlConnection(MSRPKJAConnInfo.KJAConnString);
            SqlCommand aCommand = aConnection.CreateCommand();
            try
            {
                SqlDataReader aReader;
                float Lenth = 2;//default 2;
                // Takes the row with the largest DugDate for this face and reads that column as a
                // double. No row, a value of zero or any error leaves the default of 2, so this
                // never returns zero.
                string strSql = "SELECT TOP 1 DugDate FROM " + MSRPKJAConnInfo.ProMainDBName + "." + MSRPKJAConnInfo.ProMainDBOwner + ".TunDugLogInfo WHERE DugFaceID=@DugFaceID ORDER BY DugDate DESC";
                using(aConnection)
                {
                    aConnection.Open();
                    aCommand.CommandText = strSql;
                    aCommand.Parameters.AddWithValue("@DugFaceID", m_WKFaceInfo.ProWKFaceID ?? "");
                    aReader = aCommand.ExecuteReader();
                    while(aReader.Read())
                    {
                        // The double cast works only if the column arrives as a double. Any other
                        // type throws and the catch returns 2.
                        Lenth =(float) (double)aReader["DugDate"];
                    }
                    aConnection.Close();
                }
                if(Lenth == 0)
                {
                    Lenth = 2;
                }
                return Lenth;
            }
            catch
            {
                return 2;
            }
            
        }


        /// <summary>
        /// Computes the same two ratios as FunCaculateRatio for storage, lets FunCaculateRatio
        /// decide the limits and fill the ref outputs, then inserts one row comparing the new and
        /// old blast into the KJADATAOVERINFO table. Returns true once the row is written.
        /// </summary>
        private bool FunSaveWavePeakRatioInfo(KJACannonInfo NewCannnoInfo, KJACannonInfo OldCannonInfo, KJACannonCaculateParameter pParaInfo, ref float OutPeakRatio, ref float OutWidthRatio,out bool IsRatioOver)
        {
            bool IsInLimits = true;
            try
            {
                IsRatioOver = false;
                // This early return gives false with IsRatioOver false and leaves both outputs as
                // passed in.
                if (m_WKFaceInfo == null)
                {
                    return false;
                }

                double NewWidth = 0.0f;
                double OldWidth = 0.0f;
                float GasStrengthRatio = (float)((NewCannnoInfo.ProPeakValuePnt.ProSensorValue / NewCannnoInfo.ProLenth) / (OldCannonInfo.ProPeakValuePnt.ProSensorValue / OldCannonInfo.ProLenth));

                NewWidth = NewCannnoInfo.FunGetWavWidth();
                OldWidth = OldCannonInfo.FunGetWavWidth();
                float WaveWidthRatio = (float)(NewWidth / OldWidth);
                string strResult = "";
               
                IsInLimits = this.FunCaculateRatio(NewCannnoInfo, OldCannonInfo, pParaInfo, ref OutPeakRatio, ref OutWidthRatio);
                if (IsInLimits)
                {
                    IsRatioOver = false;
                }
                else
                {
                    IsRatioOver = true;
                }

                if (IsInLimits)
                {
                    strResult = "指标未超限";
                }
                else
                {
                    strResult = "指标超限";
                }

                SqlConnection TempConnection = new SqlConnection(MSRPKJAConnInfo.KJAConnString);
                SqlCommand TempCommand = TempConnection.CreateCommand();

                string strWavSql = "INSERT INTO " + KJAZipClassName.GetFullTableName(EnumTableName.KJADATAOVERINFO) + " (WKFaceNameID,WKFaceName,SensorCode,MineCode,GroupCode,GasStrengthRatio,WaveLenthRatio,StartTimeNew,EndTimeNew,StartTimeOld,EndTimeOld,GasMaxValueTimeNew,GasMaxValueTimeOld,LenthNew,LenthOld,GashPeakValueNew,GashPeakValueOld,Result) VALUES ("
                                    + "@WKFaceNameID,@WKFaceName,@SensorCode,@MineCode,@GroupCode,@GasStrengthRatio,@WaveLenthRatio,@StartTimeNew,@EndTimeNew,@StartTimeOld,@EndTimeOld,@GasMaxValueTimeNew,@GasMaxValueTimeOld,@LenthNew,@LenthOld,@GashPeakValueNew,@GashPeakValueOld,@Result)";
                TempCommand.Parameters.AddWithValue("@WKFaceNameID", m_WKFaceInfo.ProWKFaceID ?? "");
                TempCommand.Parameters.AddWithValue("@WKFaceName", this.m_WKFaceInfo.ProWKFaceName ?? "");
                TempCommand.Parameters.AddWithValue("@SensorCode", m_strSensorCode ?? "");
                TempCommand.Parameters.AddWithValue("@MineCode", this.m_strMineCode ?? "");
                TempCommand.Parameters.AddWithValue("@GroupCode", m_strGroupCode ?? "");
                // The format "#.##" keeps at most two decimals and drops a leading zero, so 2.0 is
                // stored as 2 and 0.456 as .46. The width ratio below uses the default float text
                // instead.
                TempCommand.Parameters.AddWithValue("@GasStrengthRatio", GasStrengthRatio.ToString("#.##"));
                TempCommand.Parameters.AddWithValue("@WaveLenthRatio", WaveWidthRatio.ToString());
                TempCommand.Parameters.AddWithValue("@StartTimeNew", NewCannnoInfo.ProCannonStartPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@EndTimeNew", NewCannnoInfo.ProCannonEndPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@StartTimeOld", OldCannonInfo.ProCannonStartPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@EndTimeOld", OldCannonInfo.ProCannonEndPnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@GasMaxValueTimeNew", NewCannnoInfo.ProPeakValuePnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@GasMaxValueTimeOld", OldCannonInfo.ProPeakValuePnt.ProDataTimeValue.ToString("yyyy-MM-dd HH:mm:ss"));
                TempCommand.Parameters.AddWithValue("@LenthNew", NewCannnoInfo.ProLenth.ToString());
                TempCommand.Parameters.AddWithValue("@LenthOld", OldCannonInfo.ProLenth.ToString());
                TempCommand.Parameters.AddWithValue("@GashPeakValueNew", NewCannnoInfo.ProPeakValuePnt.ProSensorValue.ToString());
                TempCommand.Parameters.AddWithValue("@GashPeakValueOld", OldCannonInfo.ProPeakValuePnt.ProSensorValue.ToString());
                TempCommand.Parameters.AddWithValue("@Result", strResult);
                using (TempConnection)
                {
                    TempConnection.Open();
                    TempCommand.CommandText = strWavSql;
                    TempCommand.ExecuteNonQuery();
                    TempConnection.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "在保存放炮比值中:" + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                // A failure after FunCaculateRatio (saving the record) keeps the ratios it
                // computed and their over-limit result; before it, the ratios stay as passed in
                // and IsRatioOver is false.
                IsRatioOver = !IsInLimits;
                return false;
            }

        }

        /// <summary>
        /// 获取该点是否为放炮过程中一个放炮起始点
        /// </summary>
        private bool FunIsCannonStart(IKJAPoint CurrentPnt, ref SortedList ExistPntCol)
        {
            // Worked example, assuming a start interval of 240 seconds and a strength factor of
            // 1.3. A reading of 0.20 at 0 s starts the buffer. At 30 s, 0.27 is at least 0.26, so
            // it sets the flag. At 60 s, 0.30 is only added, because 60 s is not past 240 − 180 =
            // 60 s. At 90 s, 0.35 is past that, so the start is reported and FunAddValue dates the
            // blast from the 0.20 point. A falling reading at any step would instead have
            // restarted the buffer from itself.
            try
            {
                float Value;
                //尖峰的缺省值为0.12

                if (ExistPntCol.Count == 1)
                {
                    // A lone buffered point below 0.12, which the restart branches can leave
                    // behind, is replaced by the current reading. An empty buffer accepts only a
                    // reading of at least 0.12, and smaller readings are dropped without being
                    // stored.
                    IKJAPoint ExistValue = (IKJAPoint)ExistPntCol.GetByIndex(0);
                    if (ExistValue.ProSensorValue >= 0.12)
                    {

                    }
                    else
                    {
                        m_IsGetFlagValue = false;
                        ExistPntCol.Clear();
                        ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                        return false;
                    }
                }
                else if (ExistPntCol.Count == 0)
                {
                    if (CurrentPnt.ProSensorValue >= 0.12)
                    {

                    }
                    else
                    {
                        return false;
                    }
                }



                if (!ExistPntCol.ContainsKey(CurrentPnt.ProDataTimeValue))
                {
                    if (ExistPntCol.Count > 0)
                    {
                        Value = ((IKJAPoint)m_SensorValueCol.GetByIndex(ExistPntCol.Count - 1)).ProSensorValue;
                        // Value is the latest buffered reading. A reading below it restarts the
                        // buffer from the current reading and clears the flag, at the end of this
                        // branch.
                        if (Value <= CurrentPnt.ProSensorValue)
                        {
                            


                            IKJAPoint FirstPnt = (IKJAPoint)ExistPntCol.GetByIndex(0);
                            TimeSpan StartIntev = CurrentPnt.ProDataTimeValue - FirstPnt.ProDataTimeValue;
                            // Inside the start interval, measured from the first buffered point,
                            // the first reading that reaches the first point's value times the
                            // strength factor sets the flag. Later readings complete the start
                            // once they are more than the interval minus 180 seconds past the
                            // first point.
                            if (StartIntev.TotalSeconds < this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProGetCannonStartFlagTimeInterv)//<240
                            {
                                if (CurrentPnt.ProSensorValue >= FirstPnt.ProSensorValue * this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProCannonStartFlagStrength && !m_IsGetFlagValue)//30%
                                {
                                    ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                    m_IsGetFlagValue = true;
                                    return false;
                                }
                                else
                                {
                                    IKJAPoint LastPoint = (IKJAPoint)ExistPntCol.GetByIndex(ExistPntCol.Count - 1);
                                    if (!m_IsGetFlagValue && ExistPntCol.Count <= 1)
                                    {
                                        double Distence = LastPoint.ProSensorValue - CurrentPnt.ProSensorValue;
                                        if (Distence < 0.02)
                                        {
                                            ExistPntCol.Clear();
                                        }
                                        ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                        return false;
                                    }
                                    else
                                    {
                                        if (m_IsGetFlagValue)
                                        {
                                            TimeSpan PoinInvetev = CurrentPnt.ProDataTimeValue - FirstPnt.ProDataTimeValue;
                                            if (PoinInvetev.TotalSeconds > this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProGetCannonStartFlagTimeInterv - 180)//>60
                                            {

                                                m_IsGetFlagValue = false;
                                                ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                                return true;
                                            }
                                        }
                                        ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                // Past the interval, a flagged buffer counts as a start on this
                                // reading. An unflagged buffer restarts from the current reading,
                                // so the window slides forward.
                                if (!m_IsGetFlagValue)
                                {
                                    ExistPntCol.Clear();
                                    ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                    m_IsGetFlagValue = false;
                                    return false;
                                }
                                else
                                {
                                    ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                                    m_IsGetFlagValue = false;
                                    return true;

                                }
                            }
                        }
                        else
                        {
                            ExistPntCol.Clear();
                            ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                            m_IsGetFlagValue = false;
                            return false;
                        }
                    }
                    else
                    {
                        // Reached only when the buffer was empty and the reading was at least
                        // 0.12; the reading becomes the first candidate point.
                        ExistPntCol.Add(CurrentPnt.ProDataTimeValue, CurrentPnt);
                        m_IsGetFlagValue = false;
                        return false;
                    }
                }
                // A reading whose time is already buffered clears the flag and is otherwise
                // ignored.
                m_IsGetFlagValue = false;
                return false;
            }
            catch (Exception ex)
            {
                // Failures are rethrown with the flag cleared. FunAddValue's outer catch logs them
                // and clears the buffer.
                this.m_IsGetFlagValue = false;
                throw new Exception("判断放炮开始发生错误" + ex.Message,ex);
            }

        }

        /// <summary>
        /// 获取该点是否为放炮结束点
        /// </summary>
        private bool FunIsCannonEnd(IKJAPoint CurrentPnt, SortedList ExistPntCol)
        {
            if (!m_IsCannonStart)
            {
                return false;
            }
            // The first buffered point is the start point, so the end level scales from the value
            // where the rise began. For example, with a start value of 0.20 and an end strength of
            // 1.1, readings at or below 0.22 qualify.
            IKJAPoint ExistFirstPoint = (IKJAPoint)ExistPntCol.GetByIndex(0);
            try
            {
                // The first qualifying reading becomes the pending end point and the call still
                // returns false, so at least one more reading is needed before an end.
                if (this.m_TempCannonEndPnt == null)
                {
                    if (CurrentPnt.ProSensorValue <= ExistFirstPoint.ProSensorValue * this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProCannonEndFlagStrength)
                    {
                        m_TempCannonEndPnt = CurrentPnt;
                    }
                    return false;
                }
                else
                {
                    // Once a pending point exists, the end level is not checked again. Any rise
                    // moves the pending point to the current reading, and the end is declared when
                    // a reading that does not rise comes at least the end interval after the
                    // pending point. With a 120 s interval, a pending point at 10:00 followed by
                    // flat readings at 10:01 and 10:02 ends the blast at 10:02.
                    IKJAPoint Last = (IKJAPoint)ExistPntCol.GetByIndex(ExistPntCol.Count - 1);
                    if (Last.ProSensorValue >= CurrentPnt.ProSensorValue)
                    {
                        TimeSpan InterveTime = CurrentPnt.ProDataTimeValue - m_TempCannonEndPnt.ProDataTimeValue;
                        if (InterveTime.TotalSeconds >= this.m_WavPeakParaInfo.ProGetCannonFlagInfo.ProGetCannonEndFlagTimeInterv)
                        {
                            this.m_TempCannonEndPnt = null;
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        m_TempCannonEndPnt = CurrentPnt;
                        return false;
                    }
                }
            }
            catch (Exception Exc)
            {
                // Errors are logged here and rethrown, so FunAddValue's outer catch logs them a
                // second time and resets the detector to idle.
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(this, "在放炮结束判断中:" + Exc.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw Exc;
            }

        }

        #endregion
	}
}
