/*
 * Runs the same two lookups as ProcessKeywords for one keyword: a trends-based daily search
 * estimate, then a random 1 to 6 second pause, then a quoted-search page count. Instead of writing
 * result files, it passes the keyword and both figures to KWProcessed handlers. Only failures are
 * written to disk, in Results\errorLog.txt. The keyword is used exactly as given, with no "|"
 * suffix parsing. ProcessKeyword raises KWProcessed only; UpdateProgress is raised solely through
 * OnUpdateProgress.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Threading;

namespace GTrends
{
    class ProcessKeywords2
    {
        #region "Events"

        public delegate void UpdateProgessCallback();
        /// <summary>
        /// dCount is -1 when no estimate was made. cWebPages is 0 when no count was found and -999
        /// after a failed request or a 403 Forbidden page.
        /// </summary>
        public delegate void KeywordProcessed(string kw, int dCount, long cWebPages);

        public event UpdateProgessCallback UpdateProgress;
        /// <summary>
        /// Fired once per ProcessKeyword call after both requests, even when the figures are -1 or
        /// -999.
        /// </summary>
        public event KeywordProcessed KWProcessed;

        /// <summary>
        /// Invokes UpdateProgress only when a handler is attached. ProcessKeyword in this class
        /// does not call it.
        /// </summary>
        protected void OnUpdateProgress()
        {
            if (UpdateProgress != null)
                UpdateProgress();
        }

        #endregion

        #region "Global variables and properties"

        /// <summary>
        /// This is the fixed part of the pause in getProcessRequestDelay.
        /// </summary>
        private int processRequestDelay = 1000; // in milliseconds

        /// <summary>
        /// This is the average daily number of searches for the baseline search term
        /// </summary>
        private int baseLineDailySearches = 500;
        /// <summary>
        /// Already '+'-encoded and inserted raw into the trends URL. It comes first, so its bar is
        /// read as the baseline.
        /// </summary>
        private string baselineSearchTerm = "male+yeast+infection";

        private string errorLogFile = @"Results\errorLog.txt";
        private Google g = new Google();

        #endregion

        /// <summary>
        /// Returns the total result count: 0 when none is found, and -999 when the request fails or
        /// a 403 Forbidden page is seen.
        /// </summary>
        private long getGoogleCompetingWebPageCount(string kw)
        {
            // A page with no matching result line leaves this at 0.
            long pageCount = 0;
            string searchUrl = getGoogleSearchUrl(kw);

            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(searchUrl);
                response = (HttpWebResponse)request.GetResponse();

                HttpStatusCode status = response.StatusCode;
                if (status == HttpStatusCode.OK)
                {
                    Regex rgx = getRegexSearchPattern();

                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        // Only an exact whole-line match is treated as a block, and the -999
                        // marker is returned.
                        if (line.Equals("<title>403 Forbidden</title>"))
                        {
                            // a redirected has occurred
                            string msg = "Keyword = \"" + kw + "\" Redirected - Search URL = " + searchUrl;
                            logError(msg);
                            pageCount = -999;
                            break;
                        }

                        Match match = rgx.Match(line);
                        if (match.Success)
                        {
                            string result = match.ToString();
                            // For "Results <b>1</b> - <b>10</b> of <b>4,560</b> for" this yields
                            // "1", "10" and "4,560", and the third is the total.
                            Regex rgxNum = new Regex(@"[\d,]+");
                            MatchCollection matches = rgxNum.Matches(result);

                            if (matches.Count == 3)
                            {
                                string r = matches[2].ToString();
                                try
                                {
                                    // en-US makes ',' the group separator whatever the machine's
                                    // culture is. On failure, the exception is logged and scanning
                                    // continues.
                                    pageCount = Int64.Parse(r, System.Globalization.NumberStyles.AllowThousands, new System.Globalization.CultureInfo("en-us").NumberFormat);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    logError(ex);
                                }
                            }
                        }
                        line = sr.ReadLine();
                    }
                }
                else if (status == HttpStatusCode.Found)
                {
                    string msg = "Keyword = \"" + kw + "\" Redirected - Search URL = " + searchUrl;
                    logError(msg);
                }
            }
            catch (Exception ex)
            {
                logError(ex);
                pageCount = -999;
            }
            finally
            {
                // Releases the response on every path once it was obtained.
                if (response != null)
                    response.Close();
            }


            return pageCount;
        }

        private string getGoogleSearchUrl(string kw)
        {
            // Escapes the keyword and wraps it in %22 so the search matches the exact phrase.
            string URLString = HttpUtility.UrlEncode(kw);
            string searchUrl = "http://www.google.com/custom?hl=en&client=google-coop-np&cof=AH%3Aleft%3BCX%3AGoogle%2520Accessible%2520Search%3BL%3Ahttp%3A%2F%2Fgoogle.com%2Fcoop%2Fimages%2Fgoogle_custom_search_sm.gif%3BLH%3A55%3BLP%3A1%3BGFNT%3A%23666666%3BDIV%3A%23cccccc%3B&adkw=YOUR_ADKW_TOKEN&q=%22" + URLString + "%22&btnG=Search&cx=YOUR_CUSTOM_SEARCH_ENGINE_ID";
            return searchUrl;
        }

        private Regex getRegexSearchPattern()
        {
            // Both wordings produce exactly three number groups, which the caller checks for.
            Regex rgx = new Regex("Results <b>\\d+</b> - <b>\\d+</b> of about <b>[\\d,]+</b> for|Results <b>\\d+</b> - <b>\\d+</b> of <b>[\\d,]+</b> for");
            return rgx;
        }


        private int getGoogleTrendsData(string kw)
        {
            // Returned as -1 unless both bar widths are read.
            int dailySearches = -1;
            int kw1 = -1;
            int kw2 = -1;

            string searchUrl = getGoogleTrendsUrl(kw);

            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(searchUrl);
                response = (HttpWebResponse)request.GetResponse();

                HttpStatusCode status = response.StatusCode;
                if (status == HttpStatusCode.OK)
                {
                    // Fixes the number format used to read bar widths, whatever the machine's
                    // culture.
                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-us");
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    string line = sr.ReadLine();
                    // Bars are read only after the "<b>English</b>" line. The flag stays set for
                    // the rest of the page.
                    bool foundEnglish = false;
                    while (line != null)
                    {
                        if (line.Contains("<b>English</b>"))
                        {
                            foundEnglish = true;
                        }

                        if (foundEnglish && line.Contains("table class=bar"))
                        {
                            // this is the line of interest

                            // parse the words in this line
                            foreach (string word in line.Split(' '))
                            {
                                if (word.Contains("width=")) // this word is the word that contains the number of daily searches
                                {
                                    // "width=42" yields 42. The first width becomes the baseline
                                    // and the second the keyword's; later ones are ignored.
                                    // Trailing characters make Convert.ToInt32 throw into the
                                    // outer catch.
                                    int equlsPos = word.IndexOf('=') + 1;
                                    if (kw1 == -1)
                                    {
                                        kw1 = Convert.ToInt32(word.Substring(equlsPos), culture.NumberFormat);
                                    }
                                    else if (kw2 == -1)
                                    {
                                        kw2 = Convert.ToInt32(word.Substring(equlsPos), culture.NumberFormat);
                                    }
                                }
                            }
                        }

                        line = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged only; the result stays -1 unless both widths were
                // already read.
                logError(ex);
            }
            finally
            {
                if (response != null)
                    response.Close();
            }

            // after we have the data we need we should calculate the rough number of daily searches for this term
            if (kw1 != -1 && kw2 != -1)
            {
                dailySearches = calculateDailySearches(kw1, kw2);
            }

            return dailySearches;
        }

        /// <summary>
        /// This algorithm calculates searches using the ratio of the search term height to the baseline search height
        /// </summary>
        /// <param name="baseLineKW"></param>
        /// <param name="searchKW"></param>
        /// <returns></returns>
        private int calculateDailySearches(int baseLineKW, int searchKW)
        {
            int res = -1;

            // A zero baseline width leaves the result at -1 instead of dividing by zero.
            if (baseLineKW != 0)
            {
                try
                {
                    // baseline kw is set to an average of 500 daily searches
                    float daily = (float)searchKW * baseLineDailySearches / baseLineKW;
                    // Example: widths 40 for the baseline and 10 for the keyword give 10 * 500 /
                    // 40 = 125. Rounding is to the nearest integer, with halves going to the even
                    // value.
                    res = Convert.ToInt32(daily);
                }
                catch (Exception ex)
                {
                    logError(ex);
                }
            }

            return res;
        }

        private string getGoogleTrendsUrl(string kw)
        {
            string urlString = HttpUtility.UrlEncode(kw);

            // http://www.google.com/trends?q=male+yeast+infection%2C+%22male+yeast+infection+pills%22
            string searchUrl = "http://www.google.com/trends?q=" + this.baselineSearchTerm + "%2C+%22" + urlString + "%22";

            return searchUrl;
        }


        public void ProcessKeyword(string kw)
        {
            int dailySearches = getGoogleTrendsData(kw);

            int delay = getProcessRequestDelay();
            // Puts the random pause between the trends request and the search request. Nothing
            // pauses between keywords.
            Thread.Sleep(delay);

            long competingWebPages = getGoogleCompetingWebPageCount(kw);

            // Handlers receive the keyword as passed in, with no result written to disk here.
            if (KWProcessed != null)
                KWProcessed(kw, dailySearches, competingWebPages);
        }


        private int getProcessRequestDelay()
        {
            // create a random delay between 1 and 6 seconds
            Random rnd = new Random();
            // Gives 1000 + round(5000 * r) ms with r in [0, 1), a total of 1000 to 6000 ms. For
            // example, r = 0.6 gives 4000.
            double rndCoeff = rnd.NextDouble(); // a value between 0 and 1                        
            double delay = 5000 * rndCoeff;
            int res = Convert.ToInt32(delay);
            int delayRes = processRequestDelay + res;

            return delayRes;
        }

        /// <summary>
        /// Appends to Results\errorLog.txt relative to the working directory. It throws if that
        /// folder is missing.
        /// </summary>
        private void logError(string msg)
        {
            FileStream fs = new FileStream(errorLogFile, FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            sw.WriteLine(msg);

            sw.Close();
        }

        private void logError(Exception ex)
        {
            // Same append-and-close as the string overload, but only the exception message is
            // written.
            FileStream fs = new FileStream(errorLogFile, FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            sw.WriteLine(ex.Message);

            sw.Close();
        }
    }

}
