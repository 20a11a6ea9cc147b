/*
 * Checks and repairs the game's resources folder and writes the launcher log. CheckGameFiles
 * empties the shared static fileUrls queue, lets CheckFiles.StartCheckFiles compare the folder
 * with the hash list and white list, and, when that check fails with entries queued, DownloadFiles
 * fetches each queued name from filesUrl into its folder. The queue is static and shared, so one
 * check must finish before another starts. Results come back as one of three status texts, and
 * errors go to logs.txt beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Launcher_VELVALOR
{
    /// <summary>
    /// The part of the main window that needs no WPF: the download queue that CheckFiles fills,
    /// the log and the game-files job.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Listed file name -> local folder it belongs in.
        /// </summary>
        public static Dictionary<string, string> fileUrls = new Dictionary<string, string>();

        /// <summary>
        /// Appends one timestamped line to logs.txt in the application folder; an IO error here is
        /// not caught and reaches the caller.
        /// </summary>
        public static void LogsWriter(string text)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }

        public static async Task<string> CheckGameFiles(string hashListUrl, string whiteListUrl, string filesUrl)
        {
            var resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin\\resources");
            Directory.CreateDirectory(resources);
            // Emptied first so entries left from an earlier run are not downloaded again.
            fileUrls.Clear();

            if (await CheckFiles.StartCheckFiles(resources, hashListUrl, whiteListUrl))
            {
                return "Spēles faili ir kārtībā.";
            }
            // A failed check that queued nothing, such as one whose list could not be read, falls
            // through to the failure text instead of attempting a repair.
            if (fileUrls.Count > 0 && await DownloadFiles(filesUrl))
            {
                return "Spēles faili tika salaboti.";
            }
            return "Spēles failus neizdevās pārbaudīt.";
        }

        private static async Task<bool> DownloadFiles(string filesUrl)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    foreach (var file in fileUrls)
                    {
                        Directory.CreateDirectory(file.Value);
                        // A key "\data\a.dat" becomes "/data/a.dat" appended to filesUrl and is
                        // saved as a.dat in its queued folder; downloads run one at a time on one
                        // WebClient.
                        await wc.DownloadFileTaskAsync(filesUrl + file.Key.Replace('\\', '/'), Path.Combine(file.Value, Path.GetFileName(file.Key)));
                    }
                }
                // Emptied only after every download succeeded; on failure the queue keeps all
                // entries, including those already fetched.
                fileUrls.Clear();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure ends the whole batch, and the remaining files are skipped.
                LogsWriter("Kļūda atklāta DownloadFiles. Kļūdas būtība: " + ex);
                return false;
            }
        }
    }
}
