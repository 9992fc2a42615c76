/*
 * Starts the host's remoting server, connects a TCP proxy to the published mine-level object and
 * checks that a property read through the proxy returns M01.
 */
using System;
using System.Configuration;
using System.Runtime.Remoting;
using IXVOTEC.MSRP.KJADataSampling;
using Xunit;

namespace KJADataServer.Tests
{
    public class RemotingServerTest
    {
        [Fact]
        public void PublishedObjectAnswersThroughRemotingProxy()
        {
            KJADataServerHost.FunStartRemotingServer();
            // The URL joins the RemotingPort app setting with the name the object is published
            // under.
            string strUrl = "tcp://localhost:" + ConfigurationManager.AppSettings["RemotingPort"] + "/" + KJAMineLevlInfo.FunKJARemoteObjToString();
            KJAMineLevlInfo pProxy = (KJAMineLevlInfo)RemotingServices.Connect(typeof(KJAMineLevlInfo), strUrl);

            Assert.Equal("M01", pProxy.ProGetMineCode);
        }
    }
}
