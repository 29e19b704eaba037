/*
 * Gives each AdapterTests case its own player server. The constructor copies player.json from the
 * test output folder into a new temporary folder, applying the caller's edits first. It then picks
 * a free loopback port and starts PlayerServer there with that copy. LoggedIn and WriteFile serve
 * tests that need a session or a local file, and Dispose stops the server before deleting the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using PlayerStandIn;
using ZennoLix.Adapi20.Console;
using ZennoLix.Device;

namespace ZennoLix.Tests
{
    /// <summary>
    /// Starts a player stand-in on a free port of 127.0.0.1 with player.json, changed as a test asks.
    /// </summary>
    public sealed class Player : IDisposable
    {
        public readonly PlayerServer Server;
        public readonly int Port;
        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N"));

        public Player(Action<JObject> editFacts = null)
        {
            Directory.CreateDirectory(WorkDir);
            JObject facts = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player.json")));
            if (editFacts != null) { editFacts(facts); }
            string factsPath = Path.Combine(WorkDir, "player.json");
            File.WriteAllText(factsPath, facts.ToString());
            Port = FreePort();
            Server = PlayerServer.Start(Port, factsPath);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 lets the operating system choose a free port, which is read back
            // and released for the server to use.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public IDeviceDriver LoggedIn(string password = "")
        {
            IDeviceDriver driver = Adapter.Create("127.0.0.1", Port);
            int wait;
            // Any result other than Ok throws, so a test that needs a session fails at once. The
            // empty default password works for players whose facts set none.
            if (driver.Login(password, out wait) != ReturnCode.Ok) { throw new InvalidOperationException("login failed"); }
            return driver;
        }

        public string WriteFile(string name, int size)
        {
            string path = Path.Combine(WorkDir, name);
            var data = new byte[size];
            // Seeding with the size makes the content repeatable: two files of the same size
            // always hold the same bytes.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(WorkDir, true);
        }
    }
}
