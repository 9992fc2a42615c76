/*
 * Starts the data service. It builds one KJAMineLevlInfo for the configured mine and group, opens
 * a TCP remoting channel, publishes that instance and keeps the process alive.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using IXVOTEC.MSRP.ZipName;

namespace IXVOTEC.MSRP.KJADataSampling
{
    /// <summary>
    /// 服务启动入口：为配置的矿和组创建KJAMineLevlInfo，并通过TCP通道发布为远程对象
    /// </summary>
    public class KJADataServerHost
    {
        /// <summary>
        /// 注册TcpChannel（端口为RemotingPort设置），发布远程对象"KJADataServer"
        /// </summary>
        public static KJAMineLevlInfo FunStartRemotingServer()
        {
            KJAMineLevlInfo MineLevlInfo = new KJAMineLevlInfo(ZipClassName.MineCode, ZipClassName.GroupCode);

            //客户端要订阅事件，需要Full级别的反序列化
            BinaryServerFormatterSinkProvider ServerProvider = new BinaryServerFormatterSinkProvider();
            ServerProvider.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary ChannelProps = new Hashtable();
            // A missing RemotingPort setting converts to 0. A non-numeric setting throws before
            // any channel is registered.
            ChannelProps["port"] = Convert.ToInt32(ConfigurationManager.AppSettings["RemotingPort"]);
            ChannelServices.RegisterChannel(new TcpChannel(ChannelProps, new BinaryClientFormatterSinkProvider(), ServerProvider), false);

            // Marshal publishes this existing instance, so every client reaches the same object.
            RemotingServices.Marshal(MineLevlInfo, KJAMineLevlInfo.FunKJARemoteObjToString());
            return MineLevlInfo;
        }

        static void Main(string[] args)
        {
            FunStartRemotingServer();
            Console.WriteLine("KJA数据服务已启动: tcp://localhost:" + ConfigurationManager.AppSettings["RemotingPort"] + "/" + KJAMineLevlInfo.FunKJARemoteObjToString());
            // Blocks the main thread forever; the channel serves calls only while the process
            // runs.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
