using System;
using System.IO;
using Xunit;

namespace GTrends.Tests
{
    /// <summary>
    /// Runs the jobs through Program.Main in a temporary working folder. The tests share the
    /// process's working folder, so they stay in one class and run one after another.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private string oldFolder = Environment.CurrentDirectory;
        private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void NoGTrendsWritesOneLinePerKeywordWithZeroLookups()
        {
            File.WriteAllLines("kw.txt", new string[] { "yeast pills|12|40", "male yeast|7" });

            Assert.Equal(0, Program.Main(new string[] { "-nogtrends", "demo", "kw.txt" }));

            Assert.Equal(new string[] { "yeast pills|12|40|0|0", "male yeast|7|0|0|0|0" },
                File.ReadAllLines(Path.Combine("Results", Path.Combine("demo", "results.txt"))));
        }

        [Fact]
        public void WrongArgumentsExitWithOne()
        {
            Assert.Equal(1, Program.Main(new string[] { "-nogtrends", "demo" }));
        }
    }
}
