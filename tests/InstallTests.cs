// tests/data was made with openssl 3.0, mcs and osslsigncode 2.9; no private key is kept:
//   openssl req -x509 -newkey rsa:2048 -nodes -days 7300 -subj "/CN=Test Code Signing CA" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" -keyout ca.key -out ca.pem
//   for each of Example (HC_x64.msi) and Other (OtherPublisher_x64.msi):
//   openssl req -x509 -CA ca.pem -CAkey ca.key -newkey rsa:2048 -nodes -days 7300 -subj "/C=CA/ST=Ontario/O=$n Software Inc./CN=$n Software Inc." -addext "basicConstraints=CA:FALSE" -addext "keyUsage=critical,digitalSignature" -addext "extendedKeyUsage=codeSigning" -keyout $n.key -out $n.pem
//   echo '[assembly: System.Reflection.AssemblyFileVersion("2.0.0.1")] class P { static void Main() {} }' > pkg.cs && mcs -out:pkg.exe pkg.cs
//   osslsigncode sign -certs $n.pem -key $n.key -in pkg.exe -out $file
//   touch index.txt; ca.cnf: [ca] default_ca=d / [d] database=index.txt, default_md=sha256, default_crl_days=7300, crl_extensions=e / [e] authorityKeyIdentifier=keyid:always
//   openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.pem -out crl.pem
//   openssl x509 -in ca.pem -outform DER -out ca.cer; openssl crl -in crl.pem -outform DER -out ca.crl
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace BRARENEX.Service.AutoUpdate.Tests
{
    public class PrimaryInstallTests
    {
        [Fact]
        public void SignedPackageIsInstalledAndRemoved()
        {
            string url;
            using (ServiceRun.Serve("HC_x64.msi", out url))
            using (var run = new ServiceRun("primary", url))
            {
                Assert.True(ServiceRun.WaitFor(() => run.Value("AutoUpdate") == null, 300), "AutoUpdate was not cleared");
                Assert.Equal(FileVersionInfo.GetVersionInfo(Path.Combine(ServiceRun.TestFolder, "data", "HC_x64.msi")).FileVersion, run.Value("BuildNo"));
                Assert.False(File.Exists(run.InstallPath + "HC_x64.msi"), "the installer was not removed");
            }
        }
    }

    public class ChangedPackageTests
    {
        [Fact]
        public void PackageChangedAfterSigningIsRefused()
        {
            // HC_x64.msi with its file version changed to 3.0.0.1, signature block untouched.
            byte[] package = File.ReadAllBytes(Path.Combine(ServiceRun.TestFolder, "data", "HC_x64.msi"));
            package[new UnicodeEncoding().GetString(package).IndexOf("2.0.0.1", StringComparison.Ordinal) * 2] = (byte)'3';
            File.WriteAllBytes(Path.Combine(ServiceRun.TestFolder, "data", "Changed_x64.msi"), package);
            string url;
            using (ServiceRun.Serve("Changed_x64.msi", out url))
            using (var run = new ServiceRun("primary", url))
            {
                Assert.True(ServiceRun.WaitFor(() => run.Value("AutoUpdate") == null, 300), "AutoUpdate was not cleared");
                Assert.Equal("1", run.Value("BuildNo"));
            }
        }
    }

    public class SecondaryInstallTests
    {
        [Fact]
        public void PackageOfAnotherPublisherIsRefused()
        {
            string url;
            using (ServiceRun.Serve("OtherPublisher_x64.msi", out url))
            using (var run = new ServiceRun("secondary", url))
            {
                Assert.True(ServiceRun.WaitFor(() => run.Value("AutoUpdate") == null, 300), "AutoUpdate was not cleared");
                Assert.True(File.Exists(run.InstallPath + "HCAgent_x64.msi"), "the installer was not downloaded");
                Assert.Equal("1", run.Value("BuildNo"));
            }
        }
    }
}
