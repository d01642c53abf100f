/*
 * Starts a maildev SMTP server once for the whole test class and runs WelvaRa.exe against it,
 * checking its exit code, its standard output, its log and the messages the server stores. MailDev
 * launches node with maildev on a free loopback port and waits until the port accepts connections.
 * xUnit shares that fixture with every test. Each test gets its own working and log folders.
 * Because the mail directory is shared, tests compare the .eml listing before and after a run
 * rather than counting files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using MimeKit;
using Xunit;

namespace WelvaRa.Tests
{
    /// <summary>
    /// The maildev process that serves the test class, with a user, a password, a mail directory
    /// of its own and a size limit that the normal message stays under.
    /// </summary>
    public class MailDev : IDisposable
    {
        /// <summary>
        /// Climbs parent folders from the test binary folder until one holds package.json, so
        /// node_modules and the built exe resolve from there.
        /// </summary>
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public readonly int Port = FreePort();
        /// <summary>
        /// maildev stores each accepted message here, and Mails lists them as .eml files.
        /// </summary>
        public readonly string MailDirectory = Directory.CreateTempSubdirectory().FullName;
        readonly Process mProcess;

        public MailDev()
        {
            // The server accepts only this user and password, and refuses messages over 100000
            // bytes.
            mProcess = Start(Port, "--incoming-user", "ana@example.com", "--incoming-pass", "secreto",
                "--mail-directory", MailDirectory, "--max-message-size", "100000");
        }

        /// <summary>
        /// Waits up to 30 seconds, polling every 200 ms, until a TCP connection succeeds. The
        /// filter swallows a refused connection only while the deadline is ahead and node is still
        /// running; otherwise the SocketException escapes and the caller fails.
        /// </summary>
        public static Process Start(int aPort, params string[] aOptions)
        {
            var lInfo = new ProcessStartInfo("node") { WorkingDirectory = Root };
            foreach (var lArgument in new[] { "node_modules/maildev/dist/bin/maildev.js", "--smtp", aPort.ToString(), "--ip", "127.0.0.1", "--disable-web" }.Concat(aOptions))
                lInfo.ArgumentList.Add(lArgument);
            var lProcess = Process.Start(lInfo);
            for (var lLimit = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", aPort))
                        return lProcess;
                }
                catch (SocketException) when (DateTime.Now < lLimit && !lProcess.HasExited)
                {
                }
            }
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS pick a free loopback port, which is read back and
            // released; RefusedPortLogsOneEntryAndExits180101 uses such a port with no listener.
            var lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            var lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();
            return lPort;
        }

        /// <summary>
        /// BaseDirectory ends in a slash, and trimming it makes GetDirectoryName step up a level:
        /// "/a/b/" becomes "/a/b", then "/a".
        /// </summary>
        static string FindRoot(string aFolder) => File.Exists(Path.Combine(aFolder, "package.json")) ? aFolder : FindRoot(Path.GetDirectoryName(aFolder.TrimEnd('/')));

        public void Dispose()
        {
            // Waiting for exit after Kill ensures node is gone before the fixture is considered
            // disposed.
            mProcess.Kill();
            mProcess.WaitForExit();
        }
    }

    /// <summary>
    /// Runs the program as its callers do: mono on WelvaRa.exe with MONO_IOMAP=all, in a working
    /// directory and log folder of each test's own. Linux shows only the low 8 bits of an exit code.
    /// </summary>
    public class WelvaRaTests : IClassFixture<MailDev>
    {
        readonly MailDev mServer;
        /// <summary>
        /// xUnit builds a new instance for every test, so these folders are never shared between
        /// tests.
        /// </summary>
        readonly string mWork = Directory.CreateTempSubdirectory().FullName;
        readonly string mLogFolder = Directory.CreateTempSubdirectory().FullName;

        public WelvaRaTests(MailDev aServer)
        {
            mServer = aServer;
            File.WriteAllText(Path.Combine(mWork, "nota.txt"), "Texto adjunto");
        }

        (int, string) Run(string aAttachments, string aPassword = "secreto", int aPort = 0)
        {
            // Arguments follow the program's positional order: exe, "-", log folder, "-",
            // recipients, subject, body, attachments, user, password, host, port; aPort 0 means
            // the fixture's port.
            var lInfo = new ProcessStartInfo("mono") { WorkingDirectory = mWork, RedirectStandardOutput = true };
            lInfo.Environment["MONO_IOMAP"] = "all";
            foreach (var lArgument in new[] { Path.Combine(MailDev.Root, "src/bin/Debug/net48/WelvaRa.exe"), "-", mLogFolder, "-",
                "uno@example.com,dos@example.com", "Asunto", "Cuerpo del correo", aAttachments, "ana@example.com", aPassword,
                "127.0.0.1", (aPort == 0 ? mServer.Port : aPort).ToString() })
                lInfo.ArgumentList.Add(lArgument);
            using var lProcess = Process.Start(lInfo);
            // Output is read to the end before waiting, so a full stdout pipe cannot stall the
            // child.
            var lOutput = lProcess.StandardOutput.ReadToEnd();
            lProcess.WaitForExit();
            return (lProcess.ExitCode, lOutput);
        }

        string[] Mails() => Directory.GetFiles(mServer.MailDirectory, "*.eml");

        string Log() => File.ReadAllText(Path.Combine(mLogFolder, "SECUDOC.LOG"));

        [Fact]
        public void SendsOneMessageWithEveryRecipientAndAttachment()
        {
            File.WriteAllText(Path.Combine(mWork, "datos.csv"), "a,b\r\n1,2\r\n");
            var lBefore = Mails();

            var (lExitCode, _) = Run("nota.txt,datos.csv");

            Assert.Equal(0, lExitCode);
            // Assert.Single fails unless exactly one new message arrived, and returns its path.
            var lMessage = MimeMessage.Load(Assert.Single(Mails().Except(lBefore)));
            Assert.Equal("ana@example.com", lMessage.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "uno@example.com", "dos@example.com" }, lMessage.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("Asunto", lMessage.Subject);
            Assert.Equal("Cuerpo del correo", lMessage.TextBody);
            var lAttachments = lMessage.Attachments.OfType<MimePart>().ToDictionary(p => p.FileName, p => new StreamReader(p.Content.Open()).ReadToEnd());
            Assert.Equal(new[] { "nota.txt", "datos.csv" }, lAttachments.Keys);
            Assert.Equal("Texto adjunto", lAttachments["nota.txt"]);
            Assert.Equal("a,b\r\n1,2\r\n", lAttachments["datos.csv"]);
            // The program also leaves an SMTP.log in its working directory.
            Assert.True(File.Exists(Path.Combine(mWork, "SMTP.log")));
        }

        [Fact]
        public void EmptyAttachmentListSendsMessageWithoutAttachments()
        {
            var lBefore = Mails();

            var (lExitCode, _) = Run("");

            Assert.Equal(0, lExitCode);
            Assert.Empty(MimeMessage.Load(Assert.Single(Mails().Except(lBefore))).Attachments);
        }

        [Fact]
        public void MissingAttachmentFileOrFolderExits180105AndSendsNothing()
        {
            var lBefore = Mails();

            // Linux keeps only the low 8 bits of the exit code, so 180105 & 0xFF is 137. The two
            // runs cover a missing file and a missing folder.
            Assert.Equal(180105 & 0xFF, Run("nota.txt,falta.txt").Item1);
            Assert.Equal(180105 & 0xFF, Run("nota.txt,falta/nota.txt").Item1);
            Assert.Equal(lBefore, Mails());
        }

        [Fact]
        public void RefusedPortLogsOneEntryAndExits180101()
        {
            var (lExitCode, _) = Run("nota.txt", aPort: MailDev.FreePort());

            // 180101 & 0xFF is 133.
            Assert.Equal(180101 & 0xFF, lExitCode);
            // The anchors require exactly one entry: a 31-dash line, the ERROR SMTP line, the
            // error code line and a closing dash line. The first break is \n\r\n, and every other
            // break is \n.
            Assert.Matches("^-{31}\n\r\nERROR SMTP:.+ .+\nCódigo de erorr \\d+: .+\n-{31}\n$", Log());
        }

        [Fact]
        public void RefusedCertificateLogsEntryAndExits180101()
        {
            // The self-signed certificate is valid from yesterday to tomorrow. The program refuses
            // it, and Log() shows the "SSL or TLS" failure.
            using var lKey = RSA.Create(2048);
            using var lCertificate = new CertificateRequest("CN=localhost", lKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(Path.Combine(mWork, "cert.pem"), lCertificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(mWork, "key.pem"), lKey.ExportPkcs8PrivateKeyPem());
            // MailKit starts TLS on connecting only to port 465.
            var lServer = MailDev.Start(465, "--incoming-secure", "--incoming-cert", Path.Combine(mWork, "cert.pem"), "--incoming-key", Path.Combine(mWork, "key.pem"));
            try
            {
                var (lExitCode, _) = Run("nota.txt", aPort: 465);

                Assert.Equal(180101 & 0xFF, lExitCode);
                Assert.Contains("SSL or TLS", Log());
            }
            finally
            {
                // This second server uses the fixed port 465, so it is killed even when an
                // assertion fails.
                lServer.Kill();
            }
        }

        [Fact]
        public void RefusedLoginLogsEntryExits180104AndSendsNothing()
        {
            var lBefore = Mails();

            // 535 is the SMTP reply for failed authentication. 180104 & 0xFF is 136.
            var (lExitCode, _) = Run("nota.txt", aPassword: "equivocada");

            Assert.Equal(180104 & 0xFF, lExitCode);
            Assert.Contains("535", Log());
            Assert.Equal(lBefore, Mails());
        }

        [Fact]
        public void MessageOverSizeLimitLogsEntryAndExits180103()
        {
            // 150000 random bytes already exceed the 100000-byte limit before any MIME encoding,
            // so the server rejects the message. 180103 & 0xFF is 135.
            File.WriteAllBytes(Path.Combine(mWork, "grande.bin"), RandomNumberGenerator.GetBytes(150000));
            var lBefore = Mails();

            var (lExitCode, lOutput) = Run("grande.bin");

            Assert.Equal(180103 & 0xFF, lExitCode);
            Assert.Contains("Error sending message", lOutput);
            Assert.Contains("Código de erorr", Log());
            Assert.Equal(lBefore, Mails());
        }
    }
}
