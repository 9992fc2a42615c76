/*
 * Refreshes the in-memory real-time state of every sensor in one sampling cycle and mirrors it
 * into the recent-data table. Each row of the real-time table either queues its sensor as new or
 * updates the existing value object. An update runs the peak/trough ratio for a working face's
 * detection channel and the Kv calculation, then adds an UPDATE to one batched command. Queued
 * sensors then go to CreatNewSensorValueInfo, which may call CreatSensorTable to build per-sensor
 * tables. The two SortedList fields keep per-sensor calculators between calls, so their state
 * accumulates across cycles.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using MonitorCommon;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;

namespace IXVOTEC.MSRP.KJADataSampling
{
	/// <summary>
	/// 计算类
	/// </summary>
	internal class KJASensorDataCaculateAndConvertInfo 
	{
		/// <summary>
		/// Read only by GetKJSensorDefineInfo: the ACESS value makes it read the sensor-define
		/// table over OleDb, and any other value makes it use the SQL Server path.
		/// </summary>
		private KJSystemDBType m_KJConnType;
		/// <summary>
		/// Handed to each new KJAWavePeakRatioCaculate.
		/// </summary>
		private IKJAServerMessagePath m_MessagePath;
		//保存了需要进行计算主冲的波峰波谷比计算类对象以及计算过程信息
		private SortedList m_WavPeakCaculateInfo= new SortedList(0);
		/// <summary>
		/// Per-sensor KJASensorKvValue objects keyed by sensor code, reused on every call so Kv is
		/// computed over data from earlier cycles.
		/// </summary>
		private SortedList m_KvColInfo = new SortedList(0);
		/// <summary>
		/// 构造函数
		/// </summary>
		public KJASensorDataCaculateAndConvertInfo(KJSystemDBType pConnType,IKJAServerMessagePath pMessagePath)
		{
			this.m_KJConnType = pConnType;
			this.m_MessagePath=pMessagePath;
		}
		/// <summary>
		/// 更新传感器实时值
		/// </summary>
		/// <param name="SensorValueCol">传感器实时值集合</param>
		/// <param name="KJRealTable">传感器实时值表</param>
		/// <param name="KJASensorIndexTab">传感器索引</param>
		/// <param name="pParaInfo">计算参数</param>
		/// <param name="strMineCode">矿井编码</param>
		/// <param name="strGroupCode">集团编码</param>
		/// <param name="pSysParaInfo">系统设置信息</param>
		/// <param name="strError">错误信息参数</param>
		public bool ReNewSensorRealValue(ref Hashtable SensorValueCol,DataTable KJRealTable,DataTable KJASensorIndexTab,KJACannonCaculateParameter pParaInfo,string strMineCode,
			string strGroupCode,KJASystemParameterSetting pSysParaInfo,ref string strError)
		{
			// Only failures outside the per-row try reach the outer catch, such as building the
			// command or running the batch; these log, extend strError and return false.
			try
			{
				#region 全局
				//初始化一些需要在每个采样周期开始时刷新的参数
				this.FunGetInitParameterBeforeCurrentSampling(strMineCode,strGroupCode);
				// A single command accumulates the parameters of all UPDATE statements, and the
				// batch runs once after the loop.
				SqlConnection cnn = new SqlConnection(MSRPKJAConnInfo.KJAConnString); 
				SqlCommand cmd=cnn.CreateCommand();
				//存储需要新建的信息对象
				ArrayList NewSensorCol= new ArrayList(0);
				ArrayList NewInfoObjCol = new ArrayList(0);
				// Maps each queued code to its real-time row for CreatNewSensorValueInfo. A code
				// repeated in KJRealTable makes Add throw, and the per-row catch logs it.
				Hashtable newhashCol= new Hashtable();
				//保存更新语句
				string strSql="", strTempSql="";
				//传感器实时值对象	
				KJSensorValueInfo SensorValueInfo;
				//保存波峰波谷比计算对象
				KJAWavePeakRatioCaculate WavPeakCaculateObj;
				// Reassigned only for a face's detection channel, and only read right after that
				// assignment.
				bool isCaculateCannon=true;
				//保存kv对象
				KJASensorKvValue KvCalcObj;
				int i;
				DataRow DR;
				string sensorCode; 
				float value;
				// The actual column that holds SensorCode in the recent table, resolved through
				// KJAZipClassName's field mapping.
				string shortKJADZName=KJAZipClassName.GetKJSysFixFieldNameByFieldName("SensorCode",KJAZipClassName.GetShortTableName(EnumTableName.Recent,strMineCode,strGroupCode));
				#endregion
				#region 传感器更新
				for(i=0;i<KJRealTable.Rows.Count;i++)
				{
					#region 传感器更新
					try
					{
						DR=KJRealTable.Rows[i];					
						sensorCode=DR[shortKJADZName].ToString().Trim();
						// Returns null for an unknown code; the object is used only after the
						// ContainsKey test below confirms the code is present.
						SensorValueInfo=GetSensorValueObjBySensorCode(SensorValueCol,sensorCode);	
						//获得对应系统传感器定义信息
						DataRow[] sensorDefineRow=KJASensorIndexTab.Select("SensorCode='"+sensorCode.Replace("'","''")+"'");
						//如果传感器实时表中没有，则添加传感器地址和实时值行
						if(!SensorValueCol.ContainsKey(sensorCode)||sensorDefineRow.Length<1)
						{
							NewSensorCol.Add(sensorCode);
							newhashCol.Add(sensorCode,DR);
							continue;
						}
						else
						{
							SensorValueInfo.ProSensorIsNew=false;
							WKFaceInfo wkObj=new WKFaceInfo(sensorCode, EnuSensorType.GAS, true);
							//先添加基本值（实时值、时间、颜色、标记、是否有效、报警、传感器地址等）
							if(!SensorValueInfo.AddKJValueToOBJByDataRow(DR))
								continue;
							//添加kv等值
							SensorValueInfo.ProKV=0;
							// Only a correctly created, active face supplies face name and ID,
							// target data and the ratio calculation; otherwise the else branch
							// marks the sensor inactive.
							if(wkObj.ProIsCreateCorrect && wkObj.ProIsActive)
							{
								SensorValueInfo.ProWKFaceName=wkObj.ProWKFaceName;
								SensorValueInfo.ProWKFacID=wkObj.ProWKFaceID;//保存所属工作面/钻场ID
								SensorValueInfo.ProSensorTargetInfo.FunAddData(SensorValueInfo.RealDataValue,Convert.ToDateTime(SensorValueInfo.RecTimeValue));

								//判断风电瓦斯闭锁仪所对应的风机是否停止
								if(wkObj.ProPartWindEquSensorCode!="")
								{
									KJSensorValueInfo tvalObj=(KJSensorValueInfo)SensorValueCol[wkObj.ProPartWindEquSensorCode];
									if(tvalObj==null || tvalObj.ProOperValue=="停")
										continue;
								}
                                

								#region 主冲检测通道计算（波峰与波谷之比）
								try
								{
									//只有检测通道计算波峰波谷之比
									if(wkObj.CH4SensorCode1==SensorValueInfo.GetSensorCode)
									{
										// SortedList returns null for a missing key, so a new
										// calculator is made. It is added here only when the
										// sensor is in Measure state.
										WavPeakCaculateObj=(KJAWavePeakRatioCaculate)m_WavPeakCaculateInfo[sensorCode];
										if(WavPeakCaculateObj==null)
										{
											WavPeakCaculateObj=new KJAWavePeakRatioCaculate(SensorValueInfo, strMineCode, strGroupCode, pParaInfo, this.m_MessagePath);
											if(SensorValueInfo.ProSensorStateValue==SensorState.Measure)
											{
												m_WavPeakCaculateInfo.Add(sensorCode,WavPeakCaculateObj);
											}
										}
										//执行主冲计算
										if(SensorValueInfo.ProSensorStateValue==SensorState.Measure)
										{
											// FunAddValue's result becomes ProIsOver, and the
											// calculator's width and peak ratios are copied onto
											// the value object.
											isCaculateCannon=WavPeakCaculateObj.FunAddValue(Convert.ToDateTime(SensorValueInfo.RecTimeValue),SensorValueInfo.RealDataValue);				
											SensorValueInfo.ProWidthRatio = WavPeakCaculateObj.ProWidthRatio;
											SensorValueInfo.ProPeakRatio = WavPeakCaculateObj.ProPeakRatio;
										}
										else
										{
											isCaculateCannon=false;
										}
										//设置主冲是否正在进行
										SensorValueInfo.ProIsOver=isCaculateCannon;
										// The indexer inserts a missing key or replaces an
										// existing one, so a calculator made while not measuring
										// is stored here too.
										m_WavPeakCaculateInfo[sensorCode]=WavPeakCaculateObj;
									}
								}
								catch (Exception ex)
								{
									// A failure in the ratio step is logged, and the row still
									// goes on to Kv and the UPDATE.
									MSRPDiagnostics.Instance.LogEvent(this,"在计算波峰波谷比中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
								}
								#endregion

							}
							else
							{
								// An inactive or invalid face clears the name and flag, but Kv
								// below still runs for the sensor.
								SensorValueInfo.ProIsActive=false;
								SensorValueInfo.ProWKFaceName="";
							}

							#region Kv计算
							try
							{
								//执行Kv
								KvCalcObj=(KJASensorKvValue)this.m_KvColInfo[sensorCode];
								if(KvCalcObj==null)
								{
									KvCalcObj=new KJASensorKvValue(sensorCode,strMineCode,strGroupCode);
									if(SensorValueInfo.ProSensorStateValue==SensorState.Measure)
										this.m_KvColInfo.Add(sensorCode,KvCalcObj);
								}
								//执行Kv计算
								if(SensorValueInfo.ProSensorStateValue==SensorState.Measure)
								{
									KvCalcObj.FunAddData(Convert.ToDateTime(SensorValueInfo.RecTimeValue),SensorValueInfo.RealDataValue);
									// Rounds through the "#.00" format, e.g. 3.456 becomes "3.46"
									// and then 3.46.
									SensorValueInfo.ProKV = Convert.ToDouble(KvCalcObj.ProGetKv.ToString("#.00"));
								}
								this.m_KvColInfo[sensorCode]=KvCalcObj;
							}
							catch (Exception ex)
							{
								MSRPDiagnostics.Instance.LogEvent(this,"在计算Kv中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
							}
							#endregion
							//放入实时值哈希表
							SensorValueCol[sensorCode]=SensorValueInfo;
							//值转换
							value=0;
							// Falls back to 0 if the Kv text does not parse.
							if(!KJAZipClassName.IsNumeric(SensorValueInfo.ProKV.ToString(),ref value))
								value=0;
							// Values are written into the SQL text; only the code is a parameter,
							// named @SensorCode plus the row index, so row 3 uses @SensorCode3 and
							// no two names in the shared command clash. Time uses yyyy-MM-dd
							// HH:mm:ss, and the booleans become 1 or 0.
							strSql="UPDATE "+KJAZipClassName.GetFullTableName(EnumTableName.Recent,strMineCode,strGroupCode)+" SET DataValue="+SensorValueInfo.RealDataValue
								+",RecTime='"+Convert.ToDateTime(SensorValueInfo.RecTimeValue).ToString("yyyy-MM-dd HH:mm:ss")+"',Color="
								+(SensorValueInfo.ColorValue?"1":"0")+",Perp="+SensorValueInfo.PrepValue+",Flag="+
								(SensorValueInfo.FlagValue?"1":"0")+",KvValue="+value+" WHERE SensorCode=@SensorCode"+i;
							cmd.Parameters.Add(new SqlParameter("@SensorCode"+i,sensorCode));
							// Statements are joined with ';' so that one ExecuteNonQuery sends the
							// whole cycle's updates.
							if(strTempSql=="")
							{
								strTempSql=strSql;
							}
							else
							{
								strTempSql+=";"+strSql;
							}
						}
					}
					catch (Exception ex)
					{
						// A failing row is logged and the loop moves on to the next row.
						MSRPDiagnostics.Instance.LogEvent(this,"在创建实时值中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
					}				
					#endregion
				}
				//放入数据库
				if(strTempSql!="")
				{
					using(cnn)
					{
						cmd.CommandText=strTempSql;
						cnn.Open();
						cmd.ExecuteNonQuery();
						cnn.Close();
					}
				}
				#endregion 

				// Runs after the updates. A null result means CreatNewSensorValueInfo failed and
				// logged, and then no new objects are added.
				NewInfoObjCol=this.CreatNewSensorValueInfo(NewSensorCol,newhashCol,KJASensorIndexTab,strMineCode,strGroupCode,pSysParaInfo,ref strError);
				//放入已有传感器实时对象集合
				if(NewInfoObjCol!=null)
				{
					for(i=0;i<NewInfoObjCol.Count;i++)
					{
						try
						{
							SensorValueInfo=(KJSensorValueInfo)NewInfoObjCol[i];
							// Each new object is flagged as new, but it is added only when its key
							// is absent, so an existing object is never replaced.
							SensorValueInfo.ProSensorIsNew=true;
							if(!SensorValueCol.ContainsKey(SensorValueInfo.GetSensorCode))
							{
								SensorValueCol.Add(SensorValueInfo.GetSensorCode,SensorValueInfo);
							}
						}
						catch
						{}
					}
				}
				
				return true;
			}
			catch(Exception ex)
			{
				MSRPDiagnostics.Instance.LogEvent(this,"在更新传感器实时值中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
				// Existing text is moved behind a heading line and the exception text goes in
				// front, e.g. "X" becomes exception text + "\r\n新建传感器类型出错X".
				if(strError!="")
					strError="\r\n新建传感器类型出错"+strError;
				strError=ex.ToString()+strError;
				return false;
			}
		}
		/// <summary>
		/// 创建新发现的传感器信息(包括实时值和历史、近期表)
		/// </summary>
		/// <param name="SensorCodeCol">新的传感器编码列表</param>
		/// <param name="KJValueRowCol">传感器实时库中的数据行列表</param>
		/// <param name="KJASensorIndexTab">传感器定义信息表</param>
		/// <param name="strMineCode">矿井编码</param>
		/// <param name="strGroupCode">集团编码</param>
		/// <param name="strError">错误信息</param>
		/// <returns>返回创建传感器对象列表</returns>
		public ArrayList CreatNewSensorValueInfo(ArrayList SensorCodeCol,Hashtable KJValueRowCol,DataTable KJASensorIndexTab,string strMineCode,string strGroupCode, 
			KJASystemParameterSetting pSysParaInfo, ref string strError)
		{
			// For each queued code it takes the unit from the index table or, when the code is not
			// there, calls CreatSensorTable for it; then it converts the raw value with that unit,
			// batches an INSERT into the recent table and builds a KJSensorValueInfo from the row.
			// Any exception returns null.
			try
			{
				#region 定义变量区
				KJSensorValueInfo SensorInfo;
				ArrayList NewObjCol= new ArrayList(0);
				DataRow DR;
				// Adds a timeout and a lifetime setting to the shared connection string for this
				// batch.
				string strConnString=MSRPKJAConnInfo.KJAConnString+";Connection Timeout=1000;Connection LifeTime=0";
				SqlConnection cnn=new SqlConnection(strConnString); 
				SqlCommand cmd=cnn.CreateCommand();
				DataRow[] drCol;
				float fValue=0;
				string tbName,sensorCode;
				string strSql, strTempSql="";
				// The actual column names in the recent table for DataValue and RecTime.
				string strField=KJAZipClassName.GetKJSysFixFieldNameByFieldName("DataValue", KJAZipClassName.GetShortTableName(EnumTableName.Recent,strMineCode,strGroupCode));
				string RecFieldName=KJAZipClassName.GetKJSysFixFieldNameByFieldName("RecTime",KJAZipClassName.GetShortTableName(EnumTableName.Recent,strMineCode,strGroupCode));
				int i;
				#endregion 

				//创建实时值数据行
				for(i=0;i<SensorCodeCol.Count;i++)
				{
					#region 创建新传感器信息函数2006
					// Reset for each sensor so that a unit never carries over from the previous
					// code.
					string strSensorUnit="";
					sensorCode=SensorCodeCol[i].ToString();
					//查找传感器基本定义信息
					drCol=KJASensorIndexTab.Select("SensorCode='"+sensorCode.Replace("'","''")+"'");
					if(drCol.Length==0)
					{
						//如果该传感器对象不存在,则创建传感器表及定义信息
						CreatSensorTable(strMineCode,strGroupCode,sensorCode,ref strSensorUnit);
					}
					else
					{
						strSensorUnit=drCol[0]["SensorUnit"].ToString();
					}
					//创建实时值信息
					DR=(DataRow)KJValueRowCol[sensorCode];
					//新建实时值表
					tbName=KJAZipClassName.GetFullTableName(EnumTableName.Recent,strMineCode,strGroupCode);
					// The raw value text is converted according to the sensor's unit.
					fValue=(float)KJAZipClassName.FunChangeStrToSingle(DR[strField].ToString(), strSensorUnit);
					
					int perp=0;
					// Inserts Color '1', Perp '0' and Flag '0'. Code and time are parameters
					// suffixed with i, e.g. @SensorCode0 and @RecTime0 for the first sensor.
					strSql="INSERT INTO "+tbName+"(SensorCode,DataValue,Color,RecTime,Perp,Flag)VALUES(@SensorCode"+i+
						","+fValue+",'1',@RecTime"+i+",'"+perp.ToString()+"','"+0.ToString()+"')";
					cmd.Parameters.Add(new SqlParameter("@SensorCode"+i,sensorCode));
					cmd.Parameters.Add(new SqlParameter("@RecTime"+i,DR[RecFieldName].ToString()));
					if(strTempSql=="")
					{
						strTempSql=strSql;
					}
					else
					{
						strTempSql=strTempSql+";"+strSql;
					}
					//创建实时值
					SensorInfo=new KJSensorValueInfo(sensorCode,strMineCode,strGroupCode,pSysParaInfo);
					SensorInfo.ProSensorUnit=strSensorUnit;
					SensorInfo.AddKJValueToOBJByDataRow(DR);
					NewObjCol.Add(SensorInfo);		
					#endregion
				}

				// An empty queue returns an empty list without opening the connection.
				if(strTempSql=="")
				{
					return NewObjCol;
				}
				//放入数据库
				using(cnn)
				{
					cmd.CommandText=strTempSql;
					cnn.Open();
					cmd.ExecuteNonQuery();
					cnn.Close();
				}

				return NewObjCol;
			}
			catch(Exception ex)
			{
				// Any error, including in the batch insert, returns null, so the caller adds none
				// of this call's objects.
				MSRPDiagnostics.Instance.LogEvent(this,"在创建新传感器信息中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
				return null;
			}
		}

		/// <summary>
		/// 创建指定名称的传感器排放历史、近期表
		/// </summary>
		/// <param name="strMineCode">矿井编码</param>
		/// <param name="strGroupCode">集团编码</param>
		/// <param name="strSensorCode">传感器编号</param>
		/// <param name="strSensorUnit">传感器单位</param>
		private bool CreatSensorTable(string strMineCode,string strGroupCode,string strSensorCode, ref string strSensorUnit)
		{
			// Builds the CREATE DDL for every table GetNeedNewTableName lists from KJATableDefine
			// rows. The DDL and the info-row INSERT run only when the sensor is in the system
			// sensor-define table; otherwise nothing is executed and the unit stays "".
			string strConnString=MSRPKJAConnInfo.KJAConnString;
			SqlConnection cnn=new SqlConnection(strConnString); 
			SqlCommand cmd=cnn.CreateCommand();
			// Cleared first so that every early or failing exit leaves the unit empty.
			strSensorUnit="";
			int i;
			DataTable KJATableDefine=KJAZipClassName.GetKJATableDefine;
			//获得传感器定义表对象
			DataTable KJSensorDefine=GetKJSensorDefineInfo(strGroupCode,strMineCode,m_KJConnType);
			//创建新传感器字符串
			string sqlStr="";
			//建表时常量信息
			ArrayList NewTableNameCol;
			ProduceDDLInfo tbInfo;
			DataRow[] tbDef;
			DataRow[] drCol;
			string tbName;
			string sname;//表短名称
			string addString;//主键创建字符串
			string addStr="";//建表字符串
			DataRow tRow;
			int j;
			string keyField;
			//获得需要创建的传感器表的表结构定义信息
			NewTableNameCol=GetNeedNewTableName(strGroupCode,strMineCode,strSensorCode);
			//创建传感器定义表
			try
			{
				for(i=0; i<NewTableNameCol.Count ;i++)
				{
					//产生表的定义对象,主键使用字段的方式确定,添加主键字符串
					tbName=NewTableNameCol[i].ToString();
					// Strips the group, mine and sensor prefix. With group "G1", mine "M2" and
					// sensor "S3", the table "G1M2S3HistoryData" gives "HistoryData".
					sname=tbName.Substring(strGroupCode.Length+strMineCode.Length+strSensorCode.Length);
					//产生表的定义对象
					tbInfo=new ProduceDDLInfo(tbName);
					//获得表结构定义数据行
					tbDef=KJATableDefine.Select("TableName='"+sname.Replace("'","''")+"'");
					for(j=0;j<tbDef.Length;j++)
					{
						tRow=tbDef[j];
						bool isKey,isNull,isID;
						// A null or DBNull flag defaults to IsKey false, IsNull true and IsID
						// false.
						if(tRow["IsKey"]==null||tRow["IsKey"]==DBNull.Value)
							isKey=false;
						else
							isKey=(bool)tRow["IsKey"];
						if(tRow["IsNull"]==null||tRow["IsNull"]==DBNull.Value)
							isNull=true;
						else
							isNull=(bool)tRow["IsNull"];
						if(tRow["IsID"]==null||tRow["IsID"]==DBNull.Value)
							isID=false;
						else
							isID=(bool)tRow["IsID"];
						//添加字段
						tbInfo.AddField(tRow["FieldName"].ToString(),tRow["FieldType"].ToString(),(int)tRow["FieldLenth"],isKey,isNull, isID);
					}
					addString=tbInfo.GetCreatDDL();
					// A table that yields no DDL is skipped; otherwise its CREATE and key
					// statements are appended, separated by ';'.
					if(addString!="")
					{
						if(addStr=="")
						{
							addStr=addString;
						}
						else
						{
							addStr=addStr+";"+addString;
						}
						addString=tbInfo.ProduceAddKeystring();
						addStr=addStr+";"+addString;
					}
				}
				//获得此传感器在定义表中的信息
				keyField=KJAZipClassName.GetKJSysFixFieldNameByFieldName("SensorCode", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
				// The define table's real column name for SensorCode.
				drCol=KJSensorDefine.Select(keyField+"='"+strSensorCode.Replace("'","''")+"'");

				if(drCol.Length>0)
				{
					DataRow DR_SensorInfo;
					string strAddr=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Address", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strType=KJAZipClassName.GetKJSysFixFieldNameByFieldName("SensorType", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strUnit=KJAZipClassName.GetKJSysFixFieldNameByFieldName("SensorUnit", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strMax=KJAZipClassName.GetKJSysFixFieldNameByFieldName("MaxMeasure", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJC=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Upddz", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJD1=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Downddz", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJD2=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Downdfz", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJA1=KJAZipClassName.GetKJSysFixFieldNameByFieldName("UpAlarm", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJA2=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Updfz", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strKJAD=KJAZipClassName.GetKJSysFixFieldNameByFieldName("DownAlarm", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));
					string strRef=KJAZipClassName.GetKJSysFixFieldNameByFieldName("Ref", KJAZipClassName.GetShortTableName(EnumTableName.Info,strMineCode,strGroupCode));

					DR_SensorInfo=drCol[0];
					strSensorUnit=DR_SensorInfo[strUnit].ToString();
					//创建需要的表后插入信息
					using(cnn)
					{
						// CreateTime comes from the server's GetDate(); the three table-name
						// values repeat the group+mine+sensor prefix with a fixed suffix.
						sqlStr="INSERT INTO "+KJAZipClassName.GetFullTableName(EnumTableName.Info,strMineCode,strGroupCode)+"(SensorCode,HistDataTable,RecentDataTable,OperLogTable,CreateTime,Address,SensorType,SensorUnit,MaxMeasure,Upddz,Downddz,Downdfz,UpAlarm,Updfz,DownAlarm,Ref)VALUES("
							+"@SensorCode,@HistDataTable,@RecentDataTable,@OperLogTable,GetDate(),@Address,@SensorType,@SensorUnit,"
							+"@MaxMeasure,@Upddz,@Downddz,@Downdfz,@UpAlarm,@Updfz,@DownAlarm,@Ref)";
						cnn.Open();
						// All table DDL runs first on the same open connection, so the info row is
						// inserted only after the CREATE batch succeeds.
						if(addStr!="")
						{
							cmd.CommandText=addStr;
							cmd.ExecuteNonQuery();
						}
						cmd.CommandText=sqlStr;
						cmd.Parameters.Add(new SqlParameter("@SensorCode",strSensorCode));
						cmd.Parameters.Add(new SqlParameter("@HistDataTable",strGroupCode+strMineCode+strSensorCode+"HistoryData"));
						cmd.Parameters.Add(new SqlParameter("@RecentDataTable",strGroupCode+strMineCode+strSensorCode+"RecentData"));
						cmd.Parameters.Add(new SqlParameter("@OperLogTable",strGroupCode+strMineCode+strSensorCode+"OperLog"));
						cmd.Parameters.Add(new SqlParameter("@Address",DR_SensorInfo[strAddr].ToString()));
						cmd.Parameters.Add(new SqlParameter("@SensorType",DR_SensorInfo[strType].ToString()));
						cmd.Parameters.Add(new SqlParameter("@SensorUnit",DR_SensorInfo[strUnit].ToString()));
						// The limit values are passed as the row's raw objects rather than as
						// text.
						cmd.Parameters.Add(new SqlParameter("@MaxMeasure",DR_SensorInfo[strMax]));
						cmd.Parameters.Add(new SqlParameter("@Upddz",DR_SensorInfo[strKJC]));
						cmd.Parameters.Add(new SqlParameter("@Downddz",DR_SensorInfo[strKJD1]));
						cmd.Parameters.Add(new SqlParameter("@Downdfz",DR_SensorInfo[strKJD2]));
						cmd.Parameters.Add(new SqlParameter("@UpAlarm",DR_SensorInfo[strKJA1]));
						cmd.Parameters.Add(new SqlParameter("@Updfz",DR_SensorInfo[strKJA2]));
						cmd.Parameters.Add(new SqlParameter("@DownAlarm",DR_SensorInfo[strKJAD]));
						cmd.Parameters.Add(new SqlParameter("@Ref",DR_SensorInfo[strRef].ToString()));
						cmd.ExecuteNonQuery();
						cnn.Close();
					}
				}

				return true;
			}
			catch(Exception ex)
			{
				MSRPDiagnostics.Instance.LogEvent(this,"在创建传感器表中:"+ex.ToString(),System.Diagnostics.EventLogEntryType.Error);
				return false;
			}
		}
		/// <summary>
		/// 在采集周期开始时需要初始化的数据先初始化
		/// </summary>
		/// <param name="strMineCode">矿井编码</param>
		/// <param name="strGroupCode">集团编码</param>
		private void FunGetInitParameterBeforeCurrentSampling(string strMineCode, string strGroupCode)
		{
			//刷新工作面/钻场信息表
			WKFaceInfo.FunRefreshInitDataTableCol();
		}
		/// <summary>
		/// 初始化传感器定义列表(不安全)
		/// </summary>
		/// <returns>返回传感器定义列表</returns>
		private static DataTable GetKJSensorDefineInfo(string strGroupCode,string strMineCode, KJSystemDBType pKJConnType) 
		{
			// Over ACESS it reads a table named from the mine code plus the constant name;
			// otherwise it uses the SQL Server reader. Any exception returns null.
			try
			{
				DataTable rt_Value;
				DataSet tmpSet=new DataSet();
				string strSql;
				if(pKJConnType==KJSystemDBType.ACESS)
				{
					OleDbConnection cnn=new OleDbConnection(MSRPKJAConnInfo.AcessConnInfo);
					strSql="SELECT * FROM "+KJAZipClassName.FunGetKJMineCode(strMineCode,strGroupCode)+KJAZipClassName.m_ConstKJSenorDefineTableName; 
					using(cnn)
					{
						cnn.Open();
						OleDbDataAdapter adapter =new OleDbDataAdapter (strSql,cnn);
						adapter.Fill(tmpSet,"SensorDefine");
						rt_Value=tmpSet.Tables["SensorDefine"];
						cnn.Close();
					}
				}
				else
				{
					rt_Value=GetSensorDefineTableKJ2006();
				}
				return rt_Value;
			}
			catch 
			{
				return null;
			}
		}
		/// <summary>
		/// 获得传感器定义表(2006版没有加限制条件)
		/// </summary>
		/// <returns>成功返回传感器定义表不成功返回null</returns>
		private static DataTable GetSensorDefineTableKJ2006() 
		{
			//若出现异常,返回null对象
			try
			{
				// Uses a three-part db.owner.table name built from MSRPKJAConnInfo; returns null
				// on any error.
				DataTable returnValue=null;
				//获得传感器定义连接字符串
				SqlConnection cnn=new SqlConnection(MSRPKJAConnInfo.GetKJSQLServerConnString); 
				//创建查询字符串
				string sqlStr="SELECT * FROM "+MSRPKJAConnInfo.GetKJSQLServerDBName+"."+MSRPKJAConnInfo.GetKJSQLServerDBOwner+"."+KJAZipClassName.m_ConstKJSenorDefineTableName;
				//定义表数据集合
				DataSet tmpSet=new DataSet();
				using(cnn)
				{
					//打开连接
					cnn.Open();
					//创建数据行集对象
					SqlDataAdapter adapter =new SqlDataAdapter(sqlStr,cnn);
					//将数据写入数据集对象
					adapter.Fill(tmpSet,"SensorDefine");
					//将表放入表对销中
					returnValue=tmpSet.Tables["SensorDefine"];
					//关闭连接
					cnn.Close();
				}
				return returnValue;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// 检查是否需要新建传感器校表
		/// </summary>
		/// <param name="strGroupCode">集团编码</param>
		/// <param name="strMineCode">矿井编码</param>
		/// <param name="strSensorCode">传感器编码</param>
		/// <returns>需要更新的表集合(所有与采集有关的表)</returns>
		public static ArrayList GetNeedNewTableName(string strGroupCode, string strMineCode, string strSensorCode)
		{
			// Lists one name per row of grade GradL, prefixing AbstractName with
			// group+mine+sensor. It has no catch, and CreatSensorTable calls it before its try, so
			// a failure reaches CreatNewSensorValueInfo's catch, which returns null.
			SqlConnection cnn=new SqlConnection(MSRPKJAConnInfo.KJAConnString); 
			SqlCommand cmd=cnn.CreateCommand();
			string suffixStr="SELECT * FROM "+KJAZipClassName.GetFullTableName(EnumTableName.Tables)+" WHERE TableGrad="+KJAZipClassName.GetGradNum(GradType.GradL);
			SqlDataReader dr;
			string tbName;
			ArrayList NewTableNameCol=new ArrayList(0);
			cmd.CommandText=suffixStr;
			using(cnn)
			{
				cnn.Open();
				dr=cmd.ExecuteReader();
				while(dr.Read())
				{
					tbName=dr["AbstractName"].ToString();
					tbName=strGroupCode+strMineCode+strSensorCode+tbName;
					NewTableNameCol.Add(tbName);
				}
				cnn.Close();
			}
			return NewTableNameCol;
		}
		/// <summary>
		/// 根据传感器编码获得传感器实时值对象(不做安全判断)
		/// </summary>
		/// <param name="SensorValueCol">实时值对象集合</param>
		/// <param name="strSensorCode">传感器编码</param>
		/// <returns>返回传感器实时值对象</returns>
		private static KJSensorValueInfo GetSensorValueObjBySensorCode(Hashtable SensorValueCol,string strSensorCode)
		{
			// The non-generic Hashtable gives null for a missing key; the catch is reached only
			// when the stored value is not a KJSensorValueInfo.
			try
			{
				return (KJSensorValueInfo)SensorValueCol[strSensorCode];
			}
			catch
			{
				return null;
			}
		}
	}
}
