/*
 * Main picks one of three jobs from the argument count and first argument, reads the keyword file
 * one line per keyword, and hands each line to a job delegate through processAll. processAll waits
 * between keywords: keywordDelay for the two lookup jobs and no delay for -nogtrends. The project
 * jobs first go through createProcessKeywords, which resets the static counters that showProgress
 * prints from. The -show job reports through the KWProcessed event and showKeyword instead.
 */
using System;
using System.IO;
using System.Threading;

namespace GTrends
{
    /// <summary>
    /// Console start for the three jobs: look up a keyword list into Results\PROJECT, write it
    /// without lookups (-nogtrends), or look it up and print each keyword (-show).
    /// </summary>
    class Program
    {
        /// <summary>
        /// Lets processAll drive all three per-keyword methods with one loop.
        /// </summary>
        private delegate void KeywordJob(string kw);

        /// <summary>
        /// ProcessKeyword leaves spacing consecutive keywords to its caller.
        /// </summary>
        private static int keywordDelay = 1000; // in milliseconds

        /// <summary>
        /// Shared by createProcessKeywords and showProgress, and static, so they outlive one Main
        /// call unless reset.
        /// </summary>
        private static int processed = 0;
        private static int total = 0;

        public static int Main(string[] args)
        {
            // The branches are checked in order, and the last one rejects any first argument
            // starting with "-"; for example "-nogtrends demo" has only two arguments, so it falls
            // through to the usage line.
            if (args.Length == 3 && args[0] == "-nogtrends")
            {
                string[] keywords = File.ReadAllLines(args[2]);
                ProcessKeywords pk = createProcessKeywords(args[1], keywords.Length);
                processAll(keywords, new KeywordJob(pk.ProcessKeywordWithoutGTrends), 0);
            }
            else if (args.Length == 2 && args[0] == "-show")
            {
                string[] keywords = File.ReadAllLines(args[1]);
                Directory.CreateDirectory("Results");
                ProcessKeywords2 pk2 = new ProcessKeywords2();
                pk2.KWProcessed += new ProcessKeywords2.KeywordProcessed(showKeyword);
                processAll(keywords, new KeywordJob(pk2.ProcessKeyword), keywordDelay);
            }
            else if (args.Length == 2 && !args[0].StartsWith("-"))
            {
                string[] keywords = File.ReadAllLines(args[1]);
                ProcessKeywords pk = createProcessKeywords(args[0], keywords.Length);
                processAll(keywords, new KeywordJob(pk.ProcessKeyword), keywordDelay);
            }
            else
            {
                Console.WriteLine("usage: GTrends.exe [-nogtrends] PROJECT KEYWORDS_FILE | GTrends.exe -show KEYWORDS_FILE");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Creates Results\PROJECT, which FileStream does not create, and empties its results.txt.
        /// </summary>
        private static ProcessKeywords createProcessKeywords(string project, int keywordCount)
        {
            Directory.CreateDirectory(Path.Combine("Results", project));
            ProcessKeywords pk = new ProcessKeywords();
            pk.ProjectFolder = project;
            pk.UpdateProgress += new ProcessKeywords.UpdateProgessCallback(showProgress);
            // Reset before the run, so a second Main call in the same process counts from "1 of N"
            // again.
            processed = 0;
            total = keywordCount;
            // Runs after ProjectFolder is set, since the emptied results.txt lives under that
            // project's folder.
            pk.initializeResultsFile();
            return pk;
        }

        private static void processAll(string[] keywords, KeywordJob job, int delay)
        {
            for (int i = 0; i < keywords.Length; i++)
            {
                // Waits only between keywords, so three keywords at 1000 ms wait two seconds in
                // all.
                if (i > 0)
                    Thread.Sleep(delay);
                job(keywords[i]);
            }
        }

        private static void showProgress()
        {
            // Counts one keyword per UpdateProgress call; with two keywords it prints "1 of 2",
            // then "2 of 2".
            processed++;
            Console.WriteLine(processed + " of " + total);
        }

        private static void showKeyword(string kw, int dCount, long cWebPages)
        {
            // Joins the fields with "|", such as "yeast pills|250|1200".
            Console.WriteLine(kw + "|" + dCount + "|" + cWebPages);
        }
    }
}
