/*
 * Estimates two figures for each keyword and appends them to a results file in a project
 * subfolder. The first is a daily search count, read from the bar widths on a trends comparison
 * page. The second is a competing-page count, read from a quoted custom search. ProcessKeyword
 * strips an optional "keyword|count|estimate" suffix, fetches the trends page, sleeps a random 1
 * to 6 seconds, fetches the search page, then calls saveResults and raises UpdateProgress.
 * initializeResultsFile truncates results.txt, which saveResults only appends to, so calling it
 * first starts a run with an empty file. ProcessKeywordWithoutGTrends makes no requests and
 * records zeros for both figures.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Threading;

namespace GTrends
{ 
    class ProcessKeywords
    {
        #region "Events"

        public delegate void UpdateProgessCallback();

        public event UpdateProgessCallback UpdateProgress;

        /// <summary>
        /// Raised once at the end of each ProcessKeyword or ProcessKeywordWithoutGTrends call. The
        /// null check skips the call when no handler is attached.
        /// </summary>
        protected void OnUpdateProgress()
        {
            if (UpdateProgress != null)
                UpdateProgress();
        }

        #endregion

        #region "Global variables and properties"

        /// <summary>
        /// This is the fixed part of the pause in getProcessRequestDelay, so the two requests for
        /// one keyword are always at least this far apart.
        /// </summary>
        private int processRequestDelay = 1000; // in milliseconds

        /// <summary>
        /// This is the average daily number of searches for the baseline search term
        /// </summary>
        private int baseLineDailySearches = 500;
        /// <summary>
        /// Already written with '+' for spaces, and inserted into the trends URL without encoding.
        /// Its bar comes first on the page and is passed to calculateDailySearches as the baseline.
        /// </summary>
        private string baselineSearchTerm = "male+yeast+infection";
        private int dailySearchThreshold = 100;
        private int competingWebPageThreshold = 30000;
        private double marginalResultsPercentage = 0.2; // i.e. 20%

        /// <summary>
        /// Names the subfolder under Results that holds results.txt and errors.txt. FileStream
        /// throws if that folder does not exist.
        /// </summary>
        private string projectFolder = "";
        public string ProjectFolder
        {
            set { projectFolder = value; }
            get { return projectFolder; }
        }

        /// <summary>
        /// Relative to the working directory, so the Results folder must exist there or every
        /// logError call throws.
        /// </summary>
        private string errorLogFile = @"Results\errorLog.txt";
        private Google g = new Google();

        #endregion

        /// <summary>
        /// Returns the total result count for the quoted keyword. It returns 0 when no result line
        /// is found, and -999 when the request fails or a 403 Forbidden page comes back.
        /// saveResults uses -999 to send the keyword to errors.txt instead of results.txt.
        /// </summary>
        private long getGoogleCompetingWebPageCount(string kw)
        {
            // Starting at 0 means a page with no matching result line returns 0 rather than the
            // -999 failure marker.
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
                    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
                    Regex rgx = getRegexSearchPattern();

                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        // The comparison is exact, so the title is detected only when it stands
                        // alone on its line.
                        if (line.Equals("<title>403 Forbidden</title>"))
                        {
                            // a redirected has occurred
                            string msg = "Keyword = \"" + kw + "\" Redirected - Search URL = " + searchUrl;
                            logError(msg);
                            // The -999 marker makes saveResults list the keyword in errors.txt
                            // instead of results.txt.
                            pageCount = -999;
                            break;
                        }

                        Match match = rgx.Match(line);
                        if (match.Success)
                        {
                            string result = match.ToString();
                            // Takes every run of digits and commas from the matched text. For
                            // "Results <b>1</b> - <b>10</b> of about <b>12,300</b> for" this gives
                            // "1", "10" and "12,300", and the third is the total.
                            Regex rgxNum = new Regex(@"[\d,]+");
                            MatchCollection matches = rgxNum.Matches(result);

                            if(matches.Count == 3)
                            {
                                string r = matches[2].ToString();
                                try
                                {
                                    // AllowThousands with en-US turns "12,300" into 12300. If the
                                    // parse fails, the exception is logged and scanning goes on
                                    // with the next line.
                                    pageCount = Int64.Parse(r, System.Globalization.NumberStyles.AllowThousands, culture.NumberFormat);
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
                else
                {
                    // Error statuses such as 404 or 500 make GetResponse throw instead, so they
                    // end in the catch below with -999.
                    logError("HttpStatusCode = " + status);
                }
            }
            catch (Exception ex)
            {
                logError(ex);
                pageCount = -999;
            }
            finally
            {
                // Runs on success, early break and exception alike, so the response is always
                // released once it was obtained.
                if (response != null)
                    response.Close();
            }


            return pageCount;
        }

        private string getGoogleSearchUrl(string kw)
        {
            // UrlEncode escapes spaces, quotes and reserved characters. The %22 on each side makes
            // the search an exact-phrase query.
            string URLString = HttpUtility.UrlEncode(kw);
            string searchUrl = "http://www.google.com/custom?hl=en&client=google-coop-np&cof=AH%3Aleft%3BCX%3AGoogle%2520Accessible%2520Search%3BL%3Ahttp%3A%2F%2Fgoogle.com%2Fcoop%2Fimages%2Fgoogle_custom_search_sm.gif%3BLH%3A55%3BLP%3A1%3BGFNT%3A%23666666%3BDIV%3A%23cccccc%3B&adkw=YOUR_ADKW_TOKEN&q=%22" + URLString + "%22&btnG=Search&cx=YOUR_CUSTOM_SEARCH_ENGINE_ID";
            return searchUrl;
        }

        private Regex getRegexSearchPattern()
        {
            // The two alternatives cover the "of about" and "of" wordings. Each has exactly three
            // number groups, and the caller relies on that count.
            Regex rgx = new Regex("Results <b>\\d+</b> - <b>\\d+</b> of about <b>[\\d,]+</b> for|Results <b>\\d+</b> - <b>\\d+</b> of <b>[\\d,]+</b> for");
            return rgx;
        }


        private int getGoogleTrendsData(string kw)
        {
            // -1 means no estimate. It stays -1 unless both bar widths are read.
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
                    StreamReader sr = new StreamReader(response.GetResponseStream());
                    string line = sr.ReadLine();
                    // Bars count only after a line containing "<b>English</b>" has been seen. The
                    // flag never resets, so matching lines after it are all scanned until both
                    // widths are filled.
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
                                // Reads the text after the first '='; "width=42" gives 42. The
                                // first such word becomes kw1, the baseline, and the second
                                // becomes kw2; later ones are ignored. Any trailing character such
                                // as a quote or '>' makes Convert.ToInt32 throw, which ends the
                                // scan in the outer catch.
                                if (word.Contains("width=")) // this word is the word that contains the number of daily searches
                                {
                                    int equlsPos = word.IndexOf('=') + 1;
                                    if (kw1 == -1)
                                    {
                                        kw1 = Convert.ToInt32(word.Substring(equlsPos));
                                    }
                                    else if (kw2 == -1)
                                    {
                                        kw2 = Convert.ToInt32(word.Substring(equlsPos));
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
                // Failures here are logged but not marked with -999. The method returns -1 unless
                // both widths were read before the exception.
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
            // Stays -1 when the baseline width is 0, which avoids a division by zero.
            int res = -1;

            if (baseLineKW != 0)
            {
                try
                {
                    // baseline kw is set to an average of 500 daily searches
                    float daily = (float)searchKW * baseLineDailySearches / baseLineKW;
                    // Example: baseline width 80 and keyword width 20 give 20 * 500 / 80 = 125.
                    // The float cast avoids integer division, and Convert.ToInt32 rounds to the
                    // nearest integer, with halves going to the even value, so 12.5 becomes 12.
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

        public void initializeResultsFile()
        {
            // FileMode.Create empties an existing results.txt or creates it. A missing project
            // folder throws here, and nothing in this method catches it.
            string path = "Results\\" + ProjectFolder.ToString() + "\\results.txt";
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            sw.Close();
        }

        public void ProcessKeywordWithoutGTrends(string kw)
        {
            int wordzeCount = 0;
            int wordzeEstimate = 0;
            // "red shoes|120|340" becomes kw "red shoes" with counts 120 and 340. Any other number
            // of parts keeps the whole string, pipes included, with both counts 0. A non-numeric
            // part makes Convert.ToInt32 throw out of this method.
            if(kw.Contains("|"))
            {
                string[] kwparts = kw.Split('|');
                if(kwparts.Length == 3)
                {
                    kw = kwparts[0];
                    wordzeCount = Convert.ToInt32(kwparts[1]);
                    wordzeEstimate = Convert.ToInt32(kwparts[2]);
                }
            }
            int dailySearches = 0;
            long competingWebPages = 0;
            // Both figures are 0, which is never -999, so the keyword always lands in results.txt.
            saveResults(kw, wordzeCount, wordzeEstimate, dailySearches, competingWebPages);

            OnUpdateProgress();
        }

        public void ProcessKeyword(string kw)
        {
            int wordzeCount = 0;
            int wordzeEstimate = 0;
            if (kw.Contains("|"))
            {
                string[] kwparts = kw.Split('|');
                if (kwparts.Length == 3)
                {
                    kw = kwparts[0];
                    wordzeCount = Convert.ToInt32(kwparts[1]);
                    wordzeEstimate = Convert.ToInt32(kwparts[2]);
                }
            }

            int dailySearches = getGoogleTrendsData(kw);

            // Separates the trends request from the search request for the same keyword. No pause
            // follows the search, so the gap between keywords is left to the caller.
            int delay = getProcessRequestDelay();
            Thread.Sleep(delay);

            long competingWebPages = getGoogleCompetingWebPageCount(kw);

            // dailySearches may be -1 here, and it is written as is.
            saveResults(kw, wordzeCount, wordzeEstimate, dailySearches, competingWebPages);

            OnUpdateProgress();
        }


        /// <summary>
        /// Returns 1000 + round(5000 * r) with r in [0, 1), which gives 1000 to 6000 ms. For
        /// example, r = 0.25 gives 2250.
        /// </summary>
        private int getProcessRequestDelay()
        {
            // create a random delay between 1 and 6 seconds
            Random rnd = new Random();
            double rndCoeff = rnd.NextDouble(); // a value between 0 and 1                        
            double delay = 5000 * rndCoeff;
            int res = Convert.ToInt32(delay);
            int delayRes = processRequestDelay + res;

            return delayRes;
        }

        private void saveResults(string kw, int wordzeCount, int wordzeEstimate, int dailySearchCount, long competingWebPages)
        {
            try
            {
                // Failed keywords are written alone, one per line. All other results, including 0
                // pages or -1 daily searches, go to results.txt as
                // "kw|count|estimate|daily|pages".
                if (competingWebPages == -999) // this value is a constant that indicates application derail by google
                {
                    string path = @"Results\" + ProjectFolder.ToString() + @"\errors.txt";
                    FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);

                    sw.WriteLine(kw);

                    sw.Close();
                }
                else
                {
                    string path = @"Results\" + ProjectFolder.ToString() + @"\results.txt";
                    FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write);
                    StreamWriter sw = new StreamWriter(fs);

                    sw.WriteLine(kw + "|" + wordzeCount.ToString() + "|" + wordzeEstimate.ToString() + "|" + dailySearchCount.ToString() + "|" + competingWebPages.ToString());

                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // If logError itself throws, for example because the Results folder is missing,
                // that exception propagates to the caller.
                logError(ex);
            }
        }

        private void logError(string msg)
        {
            // Opens the log, appends one line and closes it on every call. Append creates the file
            // but not its folder.
            FileStream fs = new FileStream(errorLogFile, FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            sw.WriteLine(msg);

            sw.Close();
        }

        private void logError(Exception ex)
        {
            FileStream fs = new FileStream(errorLogFile, FileMode.Append, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            // Only the message is written, with no stack trace and no keyword.
            sw.WriteLine(ex.Message);

            sw.Close();
        }
    }
}
