/*
 * Saves a snapshot of current sensor readings into a per-day Access database built from a template
 * file. SaveValue makes sure the service folder and template exist and works out today's file
 * name. On the day's first call it clones the template and fills its SensorDefine table through
 * FunCopySensorDefineToAcess, and FunWriteValueToDB then inserts the readings; later calls that
 * day only insert readings. Each step logs its exception and reports failure through a false
 * return instead of throwing.
 */
using System;
using System.Collections;
using IXVOTEC.MSRP.KJACommon;
using IXVOTEC.MSRP.KJASystemInfo;
using System.Data.OleDb;
using System.Data;
using System.IO;

namespace IXVOTEC.MSRP.KJADataSampling
{
    class WriteDataToAcess
    {
        /// <summary>
        /// Name of the template database. It is read from the application base directory and copied
        /// into the service folder.
        /// </summary>
        static private string m_strMDBModeName = "KJADataMode.mdb";
        /// <summary>
        /// Holds the file name of the current day's database and is rebuilt on every SaveValue
        /// call.
        /// </summary>
        static private string m_strMDBWeekPath = "";
        static public bool SaveValue(System.Collections.Hashtable SensorInfoCol, System.Data.DataTable SensorDefineTable)
        {
            try
            {
                string strDBName = "";
                DateTime week = System.DateTime.Now;

                // The data folder is a KJAService directory under the path reached through
                // GetParent and Parent from the application base directory.
                string path = System.IO.Directory.GetParent(System.AppDomain.CurrentDomain.BaseDirectory).Parent.FullName+"\\KJAService\\";

                bool ifExist= Directory.Exists(path);
                // The template is copied only when the folder itself is created. If the folder
                // exists without the template, the daily copy below throws and the call returns
                // false after logging.
                if (!ifExist)
                {
                    Directory.CreateDirectory(path);
                    File.Copy(AppDomain.CurrentDomain.BaseDirectory + "\\" + m_strMDBModeName, path + m_strMDBModeName);
                }
                // One file per calendar day: the name carries the current date as yyyy-MM-dd, so
                // the first save after midnight starts a new file.
                m_strMDBWeekPath = "KJADataMode-" + week.ToString("yyyy-MM-dd") + ".mdb";
                strDBName = path + m_strMDBWeekPath;
                // This check comes after the folder setup, so a null or empty collection still
                // creates the folder and template, then logs a warning and returns false.
                if (SensorInfoCol == null || SensorInfoCol.Count < 1)
                {
                    MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, "写入本地的数据表为空", System.Diagnostics.EventLogEntryType.Warning);
                    return false;
                }
                if (File.Exists(strDBName))
                {
                    // A day's file that already exists only receives new readings; its
                    // SensorDefine rows are not refreshed.
                    if (!FunWriteValueToDB(SensorInfoCol, strDBName))
                        return false;
                }
                else
                {
                    // First write of the day: clone the template, fill SensorDefine once, then add
                    // the values. If two calls reach this at once, the second copy throws because
                    // File.Copy does not overwrite. A day's file whose definitions could not be
                    // copied is deleted, so the next call makes it again.
                    File.Copy(path + m_strMDBModeName, strDBName);//从基本模板文件中copy出当日模板文件
                    if (!FunCopySensorDefineToAcess(strDBName, SensorDefineTable))
                    {
                        File.Delete(strDBName);
                        return false;
                    }
                    if (!FunWriteValueToDB(SensorInfoCol, strDBName))
                        return false;
                }
                return true;
            }
            catch (System.Exception er)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, er.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        static private bool FunCopySensorDefineToAcess(string AcessPath,DataTable SensorDefineTable)
        {
            try
            {
                string cnnstr = "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source=" + AcessPath;
                OleDbConnection myOleDbConn = new OleDbConnection(cnnstr);
                OleDbCommand myOleDbCommand = myOleDbConn.CreateCommand();//创建command对象
                String sqlstr = "";
                using (myOleDbConn)
                {
                    myOleDbConn.Open();
                    // A null table or a missing column throws here and is reported as false, which
                    // makes SaveValue delete the new day's file.
                    for (int i = 0; i < SensorDefineTable.Rows.Count; i++)
                    {
                        DataRow row = SensorDefineTable.Rows[i];
                        sqlstr = @"INSERT INTO SensorDefine (SensorCode,SensorType,Adress)"
                                  + "VALUES(?,?,?)";
                        myOleDbCommand.CommandText = sqlstr;
                        // The command object is reused for every row, so the previous row's
                        // parameters must be cleared before adding new ones.
                        myOleDbCommand.Parameters.Clear();
                        // OLE DB binds the ? markers by position, so these three calls must stay
                        // in the column order above; the source column Address feeds the target
                        // column Adress.
                        myOleDbCommand.Parameters.AddWithValue("?", row["SensorCode"].ToString());
                        myOleDbCommand.Parameters.AddWithValue("?", row["SensorType"].ToString());
                        myOleDbCommand.Parameters.AddWithValue("?", row["Address"].ToString());
                        myOleDbCommand.ExecuteNonQuery();
                    }
                    myOleDbConn.Close();
                }
                return true;
            }
            catch (System.Exception er)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, er.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }
        /// <summary>
        /// 写入实际监测数据到本机的数据库
        /// </summary>
        /// <param name="SensorInfoCol"></param>
        /// <param name="AcessPath">数据库路径</param>
        /// <returns></returns>
        static private bool FunWriteValueToDB(System.Collections.Hashtable SensorInfoCol, string AcessPath)
        {
            try
            {
                // The using block closes the connection even when an insert throws.
                string cnnstr = "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source=" + AcessPath;
                OleDbConnection myOleDbConn = new OleDbConnection(cnnstr);
                OleDbCommand myOleDbCommand = myOleDbConn.CreateCommand();//创建command对象
                using (myOleDbConn)
                {
                    myOleDbConn.Open();
                    // 遍历传感器
                    foreach (System.Collections.DictionaryEntry tempEntry in SensorInfoCol)
                    {
                        // Every value in the collection must be a KJSensorValueInfo; any other
                        // type throws and ends the write with false.
                        KJSensorValueInfo tempKJSensorValueInfo = (KJSensorValueInfo)tempEntry.Value;
                        // Confirmed and failed sensors are left out of the file; sensors in any
                        // other state are written.
                        if (tempKJSensorValueInfo.ProSensorStateValue == SensorState.SenSorConfirmed || tempKJSensorValueInfo.ProSensorStateValue == SensorState.SenSorFailure)
                        {
                            continue;//传感器被确认了
                        }
                        string strSqlCommondText = "INSERT INTO SensorValue (SensorCode,RecTime,DataValue)"
                                       + "VALUES(?,?,?)";
                        myOleDbCommand.CommandText = strSqlCommondText;
                        myOleDbCommand.Parameters.Clear();
                        myOleDbCommand.Parameters.AddWithValue("?", tempKJSensorValueInfo.GetSensorCode);
                        myOleDbCommand.Parameters.AddWithValue("?", tempKJSensorValueInfo.RecTimeValue);
                        // The reading is stored in its string form.
                        myOleDbCommand.Parameters.AddWithValue("?", tempKJSensorValueInfo.RealDataValue.ToString());
                        // Rows already inserted stay in the file if a later insert fails, even
                        // though the method then returns false.
                        myOleDbCommand.ExecuteNonQuery();
                    }
                    myOleDbConn.Close();
                }
                return true;
            }
            catch (System.Exception er)
            {
                MonitorCommon.MSRPDiagnostics.Instance.LogEvent(null, er.ToString(), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }
    }
}
