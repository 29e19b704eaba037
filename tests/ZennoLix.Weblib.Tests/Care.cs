/*
 * Starts one local care server on a free loopback port the first time the class is used, and
 * points the care and signage settings at it through environment variables. All of this runs in
 * the static constructor, so a test that reads Server first has a running server before any
 * adapter sends a request. FreePort is also used by Moto.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CareStandIn;
using ZennoLix.Weblib.ZennoLixCare;
using ZennoLix.Weblib.ZennoLixCare.v1;

namespace ZennoLix.Weblib.Tests
{
    /// <summary>
    /// One care service stand-in for the whole test run, on a free port of 127.0.0.1, with the
    /// care service and signage service settings pointed at it.
    /// </summary>
    internal static class Care
    {
        /// <summary>
        /// Tests read this field to trigger the static constructor.
        /// </summary>
        public static readonly CareServer Server;
        public static readonly int Port;

        static Care()
        {
            Port = FreePort();
            // The server's data file is read from the test output folder.
            Server = CareServer.Start(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "care.json"));
            Environment.SetEnvironmentVariable(ZennoLixCareConstants.SERVER_SETTING, "http://127.0.0.1:" + Port + "/");
            Environment.SetEnvironmentVariable("ZENNOLIX_SIGNAGE_ADDRESS", "127.0.0.1");
            Environment.SetEnvironmentVariable("ZENNOLIX_SIGNAGE_PORT", Port.ToString());
        }

        /// <summary>
        /// Binding port 0 lets the operating system choose a free port, which is read back and
        /// released.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string SuperToken()
        {
            // Data.data unwraps the reply envelope; a refused login leaves Data.data null, so this
            // line would throw.
            return CreateSuperTokenV1Adapter.Send("root", "root-secret").Data.data.token;
        }

        public static string UserToken(string account = "shop", string password = "shop-pass")
        {
            return CreateUserTokenV1Adapter.Send(account, password).Data.data.token;
        }
    }
}
