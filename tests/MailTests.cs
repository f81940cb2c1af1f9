using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OBDEREN.Testbench.Tests
{
    /// <summary> Mail reports, delivered to the SMTP stand-in over STARTTLS. </summary>
    public class MailTests
    {
        static (Bench, Dictionary<string, string>, int) MailBench()
        {
            var b = new Bench();
            // The subjectAltName IP entry is needed because the host is given as an address, not a
            // name.
            b.Sh("openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem"
                + " && cat /etc/ssl/certs/ca-certificates.crt cert.pem > bundle.pem");
            return (b, new Dictionary<string, string> { ["SSL_CERT_FILE"] = b.Path("bundle.pem") }, Bench.FreePort());
        }

        /// <summary>
        /// Two SendMail calls and a FlushMailCache are expected to give two mails, the second one
        /// marked "... (and others)". The error message gives a third mail, and the closing sleep
        /// leaves time for it to go out.
        /// </summary>
        static string Script(int port) =>
            "Tb.SmtpHost = \"127.0.0.1\"; Tb.SmtpPort = " + port + "; Tb.MailConfig(\"bench@example.org\", \"team@example.org\");"
            + "Tb.SendMail(\"subject 1\", \"body 1\"); Tb.SendMail(\"subject 2\", \"body 2\"); Tb.FlushMailCache();"
            + "Tb.SendMailOnErrorFailure = true; Tb.AnalyseErrorFailureMsgs(true); Tb.PublishMessage(MsgType.Error, \"bench broke\"); Tb.SleepSeconds(2);";

        [Fact]
        public void MailsAreSentCollectedAndFlushed()
        {
            var (b, env, port) = MailBench();
            using (b)
            {
                b.StartServer("smtp_server.py", port.ToString(), "mails", "cert.pem", "key.pem");
                var (code, output) = b.Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9", "LogFilePrefix=BENCH", "Exec=" + Script(port) }, env);
                Assert.Equal(0, code);
                Assert.Contains("Mail transmitted: OK", output);
                var mails = Directory.GetFiles(b.Path("mails"), "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray();
                Assert.Equal(3, mails.Length);
                Assert.Contains("From: \"BENCH\" <bench@example.org>", mails[0]);
                Assert.Contains("To: team@example.org", mails[0]);
                Assert.Contains("Subject: BENCH:subject 1\r\n", mails[0]);
                // CRLF CRLF ends the headers, so "body 1" must open the body.
                Assert.Contains("\r\n\r\nbody 1", mails[0]);
                Assert.Contains("Subject: BENCH:subject 2... (and others)", mails[1]);
                Assert.Contains("body 2", mails[1]);
                Assert.Contains("Error: bench broke", mails[2]);
            }
        }

        [Fact]
        public void FailedDeliveryIsReported()
        {
            var (b, env, port) = MailBench();
            using (b)
            {
                // Nothing listens on the port, so delivery fails, yet the exit code stays 0.
                var (code, output) = b.Run(new[] { "TestbenchType=TbMunduinoOBDEREN2947_8_9", "Exec=" + Script(port) }, env);
                Assert.Equal(0, code);
                Assert.Contains("EMError: Mail transmitted: Failure sending mail.", output);
                Assert.DoesNotContain("Mail transmitted: OK", output);
            }
        }
    }
}
