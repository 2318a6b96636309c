/*
 * Each test makes a fresh temporary folder its working folder, feeds Program.Main a keyword file,
 * and checks the console output or the files under Results\demo. Web answers come through
 * WebRequest.DefaultWebProxy, pointed either at the python stub by startStandIn or at a fixed
 * in-process answer by answerEveryRequestWith. Dispose stops the stub and restores the console
 * writer, culture and working folder before deleting the temporary folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GTrends.Tests
{
    /// <summary>
    /// Runs the jobs through Program.Main in a temporary working folder. The tests share the
    /// process's working folder, so they stay in one class and run one after another. The lookup
    /// tests reach stubs/google.py, started on a free port with their own data, as the proxy.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the working folder, so Dispose can put it back.
        /// </summary>
        private string oldFolder = Environment.CurrentDirectory;
        private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private TextWriter oldOut = Console.Out;
        private CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
        private Process standIn;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // The stub was started from this folder and reads its files there, so it is stopped
            // before the folder is deleted.
            stopStandIn();
            Thread.CurrentThread.CurrentCulture = oldCulture;
            Console.SetOut(oldOut);
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
        }

        private void startStandIn(string searches, string pages, string options)
        {
            // Relative paths in the working folder, passed to the stub the same way; a test can
            // rewrite searches.txt between runs to change the answers.
            File.WriteAllText("searches.txt", searches);
            File.WriteAllText("pages.txt", pages);
            // Port 0 has the system choose a free port; the listener is stopped so the stub can
            // bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Climbs five folders up from the test binaries' folder to reach the stub script.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/google.py");
            ProcessStartInfo psi = new ProcessStartInfo("python3", script + " --port " + port + " --searches searches.txt --pages pages.txt " + options);
            psi.UseShellExecute = false;
            standIn = Process.Start(psi);
            // Polls up to 100 times at 100 ms, about ten seconds, until the stub accepts a
            // connection; if it never does, the loop just ends.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // Set only after the stub answers, so the program's requests go to it.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        private void stopStandIn()
        {
            if (standIn != null)
            {
                // WaitForExit lets the stub finish exiting before the test goes on; clearing the
                // field keeps Dispose from killing it a second time.
                standIn.Kill();
                standIn.WaitForExit();
                standIn = null;
            }
        }

        /// <summary>
        /// Answers every request, trends or search, with the same page, in place of the stand-in.
        /// The thread ends with the test process.
        /// </summary>
        private static void answerEveryRequestWith(string page)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(delegate ()
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader request = new StreamReader(client.GetStream());
                        // Reads the request headers up to the blank line and ignores them.
                        while (!string.IsNullOrEmpty(request.ReadLine())) { }
                        // Content-Length counts characters, which matches the bytes because the
                        // page is ASCII.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + page.Length + "\r\n\r\n" + page);
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            });
            server.IsBackground = true;
            server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        private static string repeat(string line, int times)
        {
            // Inserts the line and a newline the given number of times: repeat("x", 2) gives
            // "x\nx\n".
            return new StringBuilder().Insert(0, line + "\n", times).ToString();
        }

        private static string[] resultsFile(string name)
        {
            return File.ReadAllLines(Path.Combine("Results", Path.Combine("demo", name)));
        }

        [Fact]
        public void LookupWritesDailySearchesAndCompetingPages()
        {
            // The keyword line "yeast pills|12|40" keeps its fields, and "male yeast" gets 0|0; a
            // width of 25 against 100 gives 500 × 25 / 100 = 125, and 50 gives 250.
            startStandIn(repeat("male yeast infection", 4) + "yeast pills\n" + repeat("Male Yeast", 2),
                repeat("a male yeast page", 1200) + repeat("yeast pills here", 3), "");
            File.WriteAllLines("kw.txt", new string[] { "yeast pills|12|40", "male yeast" });

            Assert.Equal(0, Program.Main(new string[] { "demo", "kw.txt" }));

            // widths 100 and 25, then 100 and 50, against the baseline's 500 daily searches
            Assert.Equal(new string[] { "yeast pills|12|40|125|3", "male yeast|0|0|250|1200" }, resultsFile("results.txt"));
        }

        [Fact]
        public void ShowReportsEachKeywordAndMinusOneWithoutBars()
        {
            startStandIn(repeat("male yeast infection", 2) + "yeast pills\n", repeat("yeast pills here", 1200), "");
            File.WriteAllLines("kw.txt", new string[] { "yeast pills" });
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // '.' groups thousands here, but the page writes 1,200
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");

            // The first run reads bars and pages; after searches.txt is changed, the daily
            // searches become -1 while pages stay 1200; with the stub stopped, the pages become
            // -999.
            Assert.Equal(0, Program.Main(new string[] { "-show", "kw.txt" }));
            File.WriteAllText("searches.txt", "thrush\n");
            Assert.Equal(0, Program.Main(new string[] { "-show", "kw.txt" }));
            stopStandIn();
            Assert.Equal(0, Program.Main(new string[] { "-show", "kw.txt" }));

            Assert.Equal("yeast pills|250|1200\nyeast pills|-1|1200\nyeast pills|-1|-999\n", output.ToString().Replace("\r", ""));
        }

        [Fact]
        public void BlockedOrFailedKeywordGoesToErrors()
        {
            startStandIn(repeat("male yeast infection", 2) + "yeast pills\n", "yeast pills here\n", "--limit 1");
            File.WriteAllLines("kw.txt", new string[] { "yeast pills" });

            Assert.Equal(0, Program.Main(new string[] { "demo", "kw.txt" }));
            stopStandIn();
            File.WriteAllLines("kw.txt", new string[] { "male yeast" });
            // The second run empties results.txt again, yet errors.txt ends up with both keywords,
            // so errors are kept across runs.
            Assert.Equal(0, Program.Main(new string[] { "demo", "kw.txt" }));

            Assert.Equal(new string[] { "yeast pills", "male yeast" }, resultsFile("errors.txt"));
            Assert.Empty(resultsFile("results.txt"));
            Assert.Contains("Keyword = \"yeast pills\" Redirected", File.ReadAllText(Path.Combine("Results", "errorLog.txt")));
        }

        [Fact]
        public void UnreadableBarWidthLeavesLaterLookupsAnswered()
        {
            // The page has a bar, but its width is written as "50%".
            answerEveryRequestWith("<b>English</b>\n<table class=bar width=50% height=10>\nResults <b>1</b> - <b>3</b> of <b>3</b> for\n");
            File.WriteAllLines("kw.txt", new string[] { "a", "b" });
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            Assert.Equal(0, Program.Main(new string[] { "-show", "kw.txt" }));
            Assert.Equal(0, Program.Main(new string[] { "demo", "kw.txt" }));

            // StartsWith, because the project run's "1 of 2" progress lines follow in the same
            // captured output.
            Assert.StartsWith("a|-1|3\nb|-1|3\n", output.ToString().Replace("\r", ""));
            Assert.Equal(new string[] { "a|0|0|-1|3", "b|0|0|-1|3" }, resultsFile("results.txt"));
        }

        [Fact]
        public void NoGTrendsWritesOneLinePerKeywordWithZeroLookups()
        {
            File.WriteAllLines("kw.txt", new string[] { "yeast pills|12|40", "male yeast|7" });

            Assert.Equal(0, Program.Main(new string[] { "-nogtrends", "demo", "kw.txt" }));

            Assert.Equal(new string[] { "yeast pills|12|40|0|0", "male yeast|7|0|0|0|0" }, resultsFile("results.txt"));
        }

        [Fact]
        public void WrongArgumentsExitWithOne()
        {
            // Returns before reading any file, so no kw.txt is needed.
            Assert.Equal(1, Program.Main(new string[] { "-nogtrends", "demo" }));
        }
    }
}
