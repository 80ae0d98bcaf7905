using System.Diagnostics;
using System.Xml.XPath;
using QuaviTra.CommProt;

namespace QuaviTra.CommProt.Tests
{
    /// <summary>
    /// A socat pty pair with the stand-in device (stubs/EE31Device) on one end; the library opens
    /// <see cref="Port"/>. Dispose ends just the two processes it started.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("standin").FullName;
        private readonly Process _socat;
        private readonly Process _device;

        public string Port => Path.Combine(_dir, "host");

        public StandIn(string config, params string[] options)
        {
            string deviceEnd = Path.Combine(_dir, "device");
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={deviceEnd} pty,raw,echo=0,link={Port}") { RedirectStandardError = true });
            for (int i = 0; i < 100 && !(File.Exists(deviceEnd) && File.Exists(Port)); i++)
                Thread.Sleep(20);

            string configFile = Path.Combine(_dir, "device.ini");
            File.WriteAllText(configFile, config);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            foreach (string arg in new[] { DeviceDll(), deviceEnd, configFile }.Concat(options))
                psi.ArgumentList.Add(arg);
            _device = Process.Start(psi);
            if (_device.StandardOutput.ReadLine() != "ready")
            {
                Dispose();
                throw new InvalidOperationException("stand-in device did not start");
            }
        }

        /// <summary>Sends one command to the stand-in's stdin ("set ..." / "dump") and returns its answer lines.</summary>
        public IList<string> Command(string line)
        {
            _device.StandardInput.WriteLine(line);
            var answer = new List<string>();
            for (string l = _device.StandardOutput.ReadLine(); l != null; l = _device.StandardOutput.ReadLine())
            {
                answer.Add(l);
                if (!line.StartsWith("dump") || l == "end")
                    break;
            }
            return answer;
        }

        /// <summary>A protocol as the application sets it up: the description of the device package is attached when the library asks for it.</summary>
        public static T Protocol<T>(uint timeoutMSec = 2000, string package = "EE31DEV") where T : ACommProtBase, new()
        {
            var prot = new T { CmdTimeoutMSec = timeoutMSec };
            prot.RequestAttachConfig += (p, device) => p.AttachConfig(device, Description(package));
            return prot;
        }

        /// <summary>Starts a stand-in with the given configuration and scans it; the first device found is returned.</summary>
        public static (StandIn standIn, CommProtEE31 prot, Device device) ScanOne(string config, params string[] options)
        {
            var standIn = new StandIn(config, options);
            var prot = Protocol<CommProtEE31>();
            return (standIn, prot, prot.Scan(standIn.Port).First());
        }

        /// <summary>description.xml of data/devices/&lt;package&gt;.</summary>
        public static XPathNavigator Description(string package = "EE31DEV")
        {
            return new XPathDocument(Path.Combine(AppContext.BaseDirectory, "data", package, "description.xml")).CreateNavigator();
        }

        private static string DeviceDll()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "NorveRix.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(dir, "stubs", "EE31Device", "bin", config, "net10.0", "EE31Device.dll");
        }

        public void Dispose()
        {
            foreach (Process p in new[] { _device, _socat })
            {
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(2000); } } catch (InvalidOperationException) { }
                p.Dispose();
            }
            Directory.Delete(_dir, true);
        }
    }
}
