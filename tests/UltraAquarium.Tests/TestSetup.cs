using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Reef.Tests
{
    /// <summary>Before any test: a fresh settings folder, and the update server's address on this machine.</summary>
    internal static class TestSetup
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "reef-tests-" + Guid.NewGuid().ToString("N"));
        public static int ServerPort;

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("REEF_HOME", Home);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            ServerPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Environment.SetEnvironmentVariable("REEF_UPDATE_URL", $"http://127.0.0.1:{ServerPort}/");
        }

        public static long LogLength() => File.Exists(Engine.Log.PathName) ? new FileInfo(Engine.Log.PathName).Length : 0;

        /// <summary>What the log got after the offset; read with the log left writable, so its writers go on.</summary>
        public static string LogSince(long offset)
        {
            if (!File.Exists(Engine.Log.PathName)) return "";
            using var f = new FileStream(Engine.Log.PathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = offset };
            return new StreamReader(f).ReadToEnd();
        }
    }
}
