/*
 * Tests the EvriTia utility library one area per fact: list statistics, compression, ordered ids,
 * rate limiting, charset parsing, object persistence, mail, configuration, file names and file
 * logs. The mail tests use StartSmtp to point the static clsMail host and port at a local
 * netDumbster server. WaitForMail then reads the one message that server received, and SqlTests
 * reuses both helpers. Tests change static settings such as clsMail.Port and the Persits queue
 * folder, so the assembly turns off parallel runs to keep one test's values from reaching another.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvriTia;
using netDumbster.smtp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriTia.Tests
{
    public class SavedThing
    {
        public string Name { get; set; }
        public List<int> Values { get; set; }
    }

    public class EvriTiaTests
    {
        /// <summary>
        /// Binds a loopback SMTP server on a free port and copies that port into the static clsMail
        /// settings, so every later send goes there until another test changes them.
        /// </summary>
        internal static SimpleSmtpServer StartSmtp()
        {
            var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
            clsMail.SMTP = "127.0.0.1";
            clsMail.Port = smtp.Configuration.Port;
            return smtp;
        }

        /// <summary>
        /// Delivery is asynchronous, so this polls every 50 ms for at most 100 rounds, about 5
        /// seconds; Single then fails the test when no message or more than one arrived.
        /// </summary>
        internal static SmtpMessage WaitForMail(SimpleSmtpServer smtp)
        {
            for (int i = 0; i < 100 && smtp.ReceivedEmailCount == 0; i++)
                Thread.Sleep(50);
            return smtp.ReceivedEmail.Single();
        }

        [Fact]
        public void Statistical_MeanVarianceAndListArithmetic()
        {
            // Mean is 40/8 = 5; the squared deviations 9,1,1,1,0,0,4,16 sum to 32, and 32/8 = 4,
            // so Variance divides by the count rather than count minus one, and the deviation is
            // 2.
            var values = new List<double> { 2, 4, 4, 4, 5, 5, 7, 9 };
            Assert.Equal(5, values.Mean());
            Assert.Equal(4, values.Variance());
            Assert.Equal(2, values.StandardDeviation());
            // An empty list gives 0 instead of throwing.
            Assert.Equal(0, new List<double>().Mean());
            // Adds element by element; lists of different lengths throw ArgumentException.
            Assert.Equal(new List<double> { 3, 5 }, new List<double> { 1, 2 }.AddList(new List<double> { 2, 3 }));
            Assert.Equal(new List<double> { 0, 1 }, new List<double> { 1, 2 }.SubtractValue(1));
            Assert.Throws<ArgumentException>(() => new List<double> { 1 }.AddList(new List<double> { 1, 2 }));
            Assert.Equal(new[] { -1.0, 0.0 }, new[] { 1.0, 2.0 }.SubtractArray(new[] { 2.0, 2.0 }));
            // A window of 2 over four values yields three averages: (1+2)/2, (2+3)/2 and (3+4)/2.
            Assert.Equal(new List<double> { 1.5, 2.5, 3.5 }, new List<double> { 1, 2, 3, 4 }.RollingMean(2));
            // Each two-value window, such as 1 and 2, has a population deviation of 0.5.
            Assert.Equal(new[] { 0.5, 0.5, 0.5 }, new[] { 1.0, 2.0, 3.0, 4.0 }.RollingStdDev(2));
        }

        [Fact]
        public void ZipHelper_RoundTrip()
        {
            var zipped = ZipHelper.Zip("città e perché");
            // Checks the first byte of the compressed output, then that accented non-ASCII text
            // survives the round trip.
            Assert.Equal(0x1f, zipped[0]);
            Assert.Equal("città e perché", ZipHelper.Unzip(zipped));
        }

        [Fact]
        public void FilGuid_Increases()
        {
            // Ids produced one after another must already be in sorted order, and none may repeat.
            var ids = Enumerable.Range(0, 100).Select(x => FilGuid.NewGuid()).ToList();
            Assert.Equal(ids.OrderBy(x => x), ids);
            Assert.Equal(100, ids.Distinct().Count());
        }

        [Fact]
        public async Task FilRateLimiter_ThirdCallWaits()
        {
            var limiter = new FilRateLimiter();
            // At most 2 calls per 500 ms: the first two run at once and the third waits until the
            // first leaves the window; the 450 ms bound leaves slack for timer resolution.
            limiter.constraints.Add(new RateConstraint(2, TimeSpan.FromMilliseconds(500)));
            int count = 0;
            var watch = Stopwatch.StartNew();
            await limiter.Perform(() => count++);
            await limiter.Perform(() => count++);
            Assert.True(watch.ElapsedMilliseconds < 400);
            await limiter.Perform(() => count++);
            Assert.True(watch.ElapsedMilliseconds >= 450);
            Assert.Equal(3, count);
        }

        [Fact]
        public void GetEncodingFrom_ReadsCharset()
        {
            // The charset in Content-Type wins; without one the given default comes back, with no
            // header and no default the result is null, and an unknown charset name throws a plain
            // Exception.
            var headers = new NameValueCollection { { "Content-Type", "text/html; charset=ISO-8859-1" } };
            Assert.Equal(Encoding.Latin1.WebName, headers.GetEncodingFrom(Encoding.UTF8).WebName);
            Assert.Equal(Encoding.UTF8, new NameValueCollection { { "Content-Type", "text/html" } }.GetEncodingFrom(Encoding.UTF8));
            Assert.Null(new NameValueCollection().GetEncodingFrom());
            Assert.Throws<Exception>(() => new NameValueCollection { { "Content-Type", "text/html; charset=nothing-such" } }.GetEncodingFrom());
        }

        [Fact]
        public void VarManagement_SaveLoadAndBytes()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            VarManagement.Save(new SavedThing { Name = "a", Values = new List<int> { 1, 2 } }, file);
            // Load returns object, so the type check also serves as the cast.
            var loaded = Assert.IsType<SavedThing>(VarManagement.Load(file));
            Assert.Equal("a", loaded.Name);
            Assert.Equal(new List<int> { 1, 2 }, loaded.Values);
            // A missing file yields null.
            Assert.Null(VarManagement.Load(file + ".none"));
            // Saving over an existing file replaces its content, here with a boxed int.
            VarManagement.Save(7, file);
            Assert.IsType<int>(VarManagement.Load(file));

            SavedThing back = VarManagement.DeserializeFromByte(VarManagement.SerializeToByte(new SavedThing { Name = "b", Values = new List<int> { 3 } }));
            Assert.Equal("b", back.Name);
            Assert.Equal(3, back.Values[0]);
        }

        [Fact]
        public void clsMail_SendMail_ToSmtpServer()
        {
            using (var smtp = StartSmtp())
            {
                // SendMail reports "OK", or a "KO: " prefix on failure instead of throwing; Queue:
                // false sends at once.
                Assert.Equal("OK", clsMail.SendMail("Me", "me@example.com", "You", "you@example.com", "Subject 1", "Body 1", false, Queue: false));
                var mail = WaitForMail(smtp);
                Assert.Equal("Subject 1", mail.Subject);
                Assert.Equal("you@example.com", mail.ToAddresses.Single().Address);
                Assert.Contains("Body 1", mail.MessageParts[0].BodyData);
            }
            Assert.StartsWith("KO: ", clsMail.SendMail("Me", "me@example.com", "Someone", "not an address", "S", "B", false, Queue: false));
            // No server listens on port 1, so the send fails on connecting; the next StartSmtp
            // call restores a working port.
            clsMail.Port = 1;
            Assert.StartsWith("KO: ", clsMail.SendMail("Me", "me@example.com", "You", "you@example.com", "S", "B", false, Queue: false));
        }

        [Fact]
        public void clsMail_SendMail_Queued()
        {
            // A fresh folder keeps Single from seeing other queued messages; with Queue left at
            // its default the message is written there as an .eml file and not sent.
            Persits.Email.MailSender.QueueFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Assert.Equal("OK", clsMail.SendMail("Me", "me@example.com", "You", "you@example.com", "Queued", "Later", true));
            var eml = File.ReadAllText(Directory.GetFiles(Persits.Email.MailSender.QueueFolder, "*.eml").Single());
            Assert.Contains("Subject: Queued", eml);
        }

        [Fact]
        public void clsMail_SendErrorMail_OutsideRequest()
        {
            using (var smtp = StartSmtp())
            {
                // The null argument means no web request context; the mail goes to a fixed error
                // address with a prefixed subject and the exception message in the body.
                clsMail.SendErrorMail(new InvalidOperationException("broken"), "from@example.com", null, Queue: false);
                var mail = WaitForMail(smtp);
                Assert.StartsWith("ERRORE APPLICAZIONE: ", mail.Subject);
                Assert.Equal("admin@errors.example", mail.ToAddresses.Single().Address);
                Assert.Contains("broken", mail.MessageParts[0].BodyData);
            }
        }

        [Fact]
        public void Config_GetReadsAppSettings()
        {
            Assert.Equal("value from appsettings", Config.Get("TestSetting"));
        }

        [Fact]
        public void FileManagement_FileNames()
        {
            // AddToEndOfFileName puts the suffix before the extension, ReplaceExtension takes the
            // new extension without a dot, and both keep the directories.
            var file = Path.Combine("dir", "sub", "name.txt");
            Assert.Equal(Path.Combine("dir", "sub", "name_1.txt"), FileManagement.AddToEndOfFileName(file, "_1"));
            Assert.Equal(Path.Combine("dir", "sub", "name.csv"), FileManagement.ReplaceExtension(file, "csv"));
        }

        [Fact]
        public void clsFileLog_WritesFiles()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Daily mode adds the current date to the file name; each WriteLine gets a millisecond
            // timestamp and a bar as prefix and ends with a bare newline, as the pattern below
            // requires.
            using (var log = new clsFileLog(Path.Combine(dir, "log.txt"), clsFileLog.LogArchiveMode.Daily))
            {
                log.WriteLine("first");
                Thread.Sleep(20);
                log.WriteLine("second");
            }
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\|first\n.*\|second\n$", File.ReadAllText(Path.Combine(dir, "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt")));
            // Monthly mode adds year and month; Write adds no newline, so the file ends with the
            // bar and the text.
            using (var log = new clsFileLog(Path.Combine(dir, "month.txt"), clsFileLog.LogArchiveMode.Monthly))
                log.Write("m");
            // The static Write uses the given path without a date suffix.
            clsFileLog.Write(Path.Combine(dir, "static.txt"), "s");

            Assert.EndsWith("|m", File.ReadAllText(Path.Combine(dir, "month_" + DateTime.Now.ToString("yyyy-MM") + ".txt")));
            Assert.EndsWith("|s", File.ReadAllText(Path.Combine(dir, "static.txt")));
            // A log in a folder that doesn't exist takes writes without throwing, and Dispose must
            // still return within ten seconds.
            var noFolder = new clsFileLog(Path.Combine(dir, "missing", "log.txt"));
            noFolder.Write("lost");
            Assert.True(Task.Run(noFolder.Dispose).Wait(TimeSpan.FromSeconds(10)));
        }
    }
}
