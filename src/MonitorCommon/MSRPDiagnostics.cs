/*
 * Writes diagnostic messages to a Windows event log through one shared instance created on first
 * use. Building that instance makes sure the event source exists and opens the log of the same
 * name. If that fails, the log stays null and all three LogEvent overloads do nothing. Each
 * overload prefixes the message with the log name and, where given, the sender's ToString text.
 */
using System;
using System.Diagnostics;

namespace MonitorCommon
{
    /// <summary>
    /// 系统诊断信息帮助输出类
    /// </summary>
    public class MSRPDiagnostics
    {
        /// <summary>
        /// Serves as both the log name and the source name, and as the prefix of every written
        /// message.
        /// </summary>
        public const string MSRPEventLogName = "MSRP数据服务";

        /// <summary>
        /// Null when the source could not be checked, created or opened. Every overload tests it
        /// before writing.
        /// </summary>
        private System.Diagnostics.EventLog m_SysEventLog = null;

        //单件函数
        private static volatile MSRPDiagnostics _Instance = null;
        /// <summary>
        /// Guards the second null check, so only one thread constructs the instance. The volatile
        /// field lets the unlocked first check see a finished object.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// 构造函数
        /// </summary>
        private MSRPDiagnostics()
        {
            // Checking or creating a source usually needs administrator rights. On any failure the
            // log stays null and every LogEvent call writes nothing.
            try
            {
                // 指定事件日志的来源。  
                if (!EventLog.SourceExists(MSRPEventLogName))
                {
                    // Registers the source in a custom log that carries the same name.
                    EventLog.CreateEventSource(MSRPEventLogName, MSRPEventLogName);
                }

                m_SysEventLog = new System.Diagnostics.EventLog(MSRPEventLogName);
                m_SysEventLog.Source = MSRPEventLogName;
            }
            catch
            {
                //由于记录的错误写入时，该程序已内含错误，在此处不重新修改程序，将其直接过去
                m_SysEventLog = null;
            }
        }

        /// <summary>
        /// 诊断信息记录函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="strMessage"></param>
        /// <param name="MessageType"></param>
        public void LogEvent(Object sender, string strMessage, EventLogEntryType MessageType)
        {
            // Message format: log name, two dashes, sender text, a colon, then the message. A null
            // sender leaves the sender part empty.
            if (m_SysEventLog != null)
            {
                string strSender = "";
                if (sender != null)
                    strSender = sender.ToString();

                m_SysEventLog.WriteEntry(MSRPEventLogName + "--"+strSender + ":"+ strMessage, MessageType);
            }

        }
        /// <summary>
        /// 诊断信息记录函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="strMessage"></param>
        public void LogEvent(Object sender, string strMessage)
        {
            if (m_SysEventLog != null)
            {
                string strSender = "";
                if (sender != null)
                    strSender = sender.ToString();
                // Same format as the overload above, but the entry type is always Information.
                m_SysEventLog.WriteEntry(MSRPEventLogName + "--" + strSender + ":" + strMessage,
                    System.Diagnostics.EventLogEntryType.Information);
            }
        }

        public void LogEvent(string strMessage)
        {
            if (m_SysEventLog != null)
            {
                // No sender part here: the log name, a colon and the message, written as
                // Information.
                m_SysEventLog.WriteEntry(MSRPEventLogName + ":"  + strMessage,
                    System.Diagnostics.EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// 使用单件模式进行加载数据采集
        /// </summary>
        public static MSRPDiagnostics Instance
        {
            get
            {
                // Created on first use, by one thread only.
                if (_Instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new MSRPDiagnostics();
                        }
                    }
                }
                return _Instance;
            }
        }
    }

}
