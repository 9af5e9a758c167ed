/*
 * Gives each test its own temp root with an install folder and a Mono registry file holding the
 * Hosting Controller values. The root also holds the test CA certificate and CRL in Mono's
 * certificate stores under a private HOME. It then starts the built service under mono-service
 * with those paths in its environment. Static helpers poll for conditions, pick free loopback
 * addresses and serve test packages over HTTP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace BRARENEX.Service.AutoUpdate.Tests
{
    /// <summary>
    /// Seeds Mono's registry in a fresh temp folder and runs the built service there under
    /// mono-service; Dispose kills it if it still runs.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public static readonly string TestFolder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string InstallPath;
        public readonly Process Process;
        private readonly string installType, valuesXml;

        public ServiceRun(string installType, string url)
        {
            this.installType = installType;
            // A random name gives each run its own registry, lock file and install folder.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The trailing slash lets callers append file names directly, as in InstallPath +
            // "HC_x64.msi".
            InstallPath = Path.Combine(root, "install") + "/";
            Directory.CreateDirectory(InstallPath + "Logs");
            string registry = Path.Combine(root, "registry");
            // The directory mirrors LocalMachine\SOFTWARE\Hosting Controller under the registry
            // root given to the service through MONO_REGISTRY_PATH.
            valuesXml = Path.Combine(registry, "LocalMachine", "software", "hosting controller", "values.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(valuesXml));
            WriteValues(url);
            // The prefixes pick Mono's user Trust and CA stores, and the file name part picks
            // ca.cer and ca.crl from the data folder.
            foreach (string store in new[] { "Trust/ca.cer", "CA/ca.crl" })
            {
                string target = Path.Combine(root, "home/.config/.mono/certs", store);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(TestFolder, "data", Path.GetFileName(store)), target);
            }

            // --no-daemon keeps the service in the started process, so Signal and Kill reach it;
            // the lock file stays inside this run's root.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(root, "lock") + " " + Path.Combine(TestFolder, "BRARENEX.Service.AutoUpdate.exe"));
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono finds the certificate stores copied above under this HOME.
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // The msiexec stand-in lands in the test folder.
            start.EnvironmentVariables["PATH"] = TestFolder + ":" + Environment.GetEnvironmentVariable("PATH");
            Process = Process.Start(start);
        }

        /// <summary>Writes the seeded values, BuildNo 1, and AutoUpdate pointing at url unless url is null.</summary>
        public void WriteValues(string url)
        {
            var values = new XElement("values",
                NewValue("InstallPath", InstallPath), NewValue("InstallType", installType), NewValue("BuildNo", "1"),
                NewValue("AutoUpdate", url == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes("[{\"Key\":\"Url\",\"Value\":\"" + url + "\"}]"))));
            // The whole file is overwritten, so values the service changed, such as BuildNo, are
            // reset to the seeds.
            values.Save(valuesXml);
        }

        private static XElement NewValue(string name, string value)
        {
            return value == null ? null : new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value);
        }

        /// <summary>A value as the registry file holds it now, or null when it is missing.</summary>
        public string Value(string name)
        {
            // The file is read fresh on each call and the first element with that name wins.
            return XDocument.Load(valuesXml).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        public void Signal(string name)
        {
            // This waits only for kill to finish, not for the service to react.
            Process.Start("kill", "-" + name + " " + Process.Id).WaitForExit();
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.Dispose();
        }

        /// <summary>Polls until condition holds; a registry file caught mid-write counts as not yet.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked once more after the deadline passes, at 200 ms intervals,
            // so 20 seconds gives about 100 checks.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (IOException) { }
                catch (XmlException) { }
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>A loopback address on which nothing listens yet.</summary>
        public static string FreeAddress()
        {
            // Port 0 lets the system pick an unused port, which is released again before the
            // address is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Serves the test data file on a free loopback port until disposed.</summary>
        public static IDisposable Serve(string dataFile, out string url)
        {
            var listener = new HttpListener();
            string address = FreeAddress();
            listener.Prefixes.Add(address);
            listener.Start();
            string file = Path.Combine(TestFolder, "data", dataFile);
            Task.Run(() =>
            {
                while (true)
                {
                    // Every request, whatever its path, gets the whole file, read again each time;
                    // the loop ends only when GetContext throws after the listener is disposed.
                    listener.GetContext().Response.Close(File.ReadAllBytes(file), false);
                }
            });
            url = address + dataFile;
            // Disposing the listener stops serving, which is why callers wrap it in using.
            return listener;
        }
    }
}
