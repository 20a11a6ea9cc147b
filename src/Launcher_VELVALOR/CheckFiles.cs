/*
 * Checks a local folder against a hash list and a whitelist, both fetched as JSON from the given
 * addresses. StartCheckFiles downloads both lists, walks the folder recursively to take an MD5 of
 * every file, and hands all three lists to VerifyIntegrity. Listed files that are missing, or
 * changed and not spared by the whitelist, are logged and added to MainWindow.fileUrls with their
 * target folder. Any scanned file absent from the hash list is deleted. Listed names are resolved
 * against bin\resources under the application base folder, so the scanned folder must be given in
 * that same form for names to match.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Launcher_VELVALOR
{
    /// <summary>
    /// One entry of either list. In the downloaded list, FileName is relative to the resources
    /// folder. In the local scan, it is the full path returned by Directory.GetFiles.
    /// </summary>
    public class FileHash
    {
        public string FileName { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// Names a listed file whose content may differ from its hash, as long as the file exists.
    /// </summary>
    public class WhiteListFile
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// Compares local files against a downloaded hash list. Listed files that are missing, or
    /// changed and not whitelisted, are queued in MainWindow.fileUrls, and unlisted files under
    /// the scanned folder are deleted.
    /// </summary>
    internal class CheckFiles
    {
        /// <summary>
        /// Any exception from the loads, the scan or the check is logged and turned into false, so
        /// false means either a failed check or an error; passing whiteList as false makes every
        /// changed file count as failed.
        /// </summary>
        public static async Task<bool> StartCheckFiles(string directoryPath, string jsonFilePath, string jsonWhiteList, bool whiteList = true)
        {
            try
            {
                var savedFileHashes = await LoadFileHashesFromJson(jsonFilePath);
                var whiteListFiles = await LoadWhiteListFileFromJson(jsonWhiteList);

                var currentFileHashes = new List<FileHash>();
                // basePath is passed down through the recursion, but the recorded names stay full
                // paths.
                await ProcessDirectory(directoryPath, currentFileHashes, directoryPath);

                return await VerifyIntegrity(savedFileHashes, currentFileHashes, whiteListFiles, whiteList);
            }
            catch (Exception ex)
            {
                MainWindow.LogsWriter("Kļūda atklāta StartCheckFiles. Kļūdas būtība: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Logs the error and returns null when the download or the parsing fails.
        /// </summary>
        public static async Task<List<WhiteListFile>> LoadWhiteListFileFromJson(string jsonFilePath)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    var fileContent = await wc.DownloadStringTaskAsync(jsonFilePath);
                    return JsonConvert.DeserializeObject<List<WhiteListFile>>(fileContent);
                }
            }
            catch (Exception ex)
            {
                MainWindow.LogsWriter("Kļūda atklāta LoadWhiteListFileFromJson. Kļūdas būtība: " + ex);
                return null;
            }
        }

        public static async Task<List<FileHash>> LoadFileHashesFromJson(string jsonFilePath)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    var fileContent = await wc.DownloadStringTaskAsync(jsonFilePath);
                    return JsonConvert.DeserializeObject<List<FileHash>>(fileContent);
                }
            }
            catch (Exception ex)
            {
                MainWindow.LogsWriter("Kļūda atklāta LoadFileHashesFromJson. Kļūdas būtība: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Depth first: a folder's files are hashed before its subfolders are entered, and every
        /// result goes into the one shared list.
        /// </summary>
        public static async Task ProcessDirectory(string directoryPath, List<FileHash> fileHashes, string basePath)
        {
            foreach (var filePath in Directory.GetFiles(directoryPath))
            {
                var hash = await CalculateFileHash(filePath);
                var fileHash = new FileHash
                {
                    FileName = filePath,
                    Hash = hash
                };
                fileHashes.Add(fileHash);
            }

            foreach (var subDirectoryPath in Directory.GetDirectories(directoryPath))
            {
                await ProcessDirectory(subDirectoryPath, fileHashes, basePath);
            }
        }

        public static async Task<string> CalculateFileHash(string fileName)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(fileName))
            {
                // The MD5 digest becomes 32 lowercase hex digits without dashes; for example,
                // bytes 0xAB 0x01 become "ab01".
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static async Task<bool> VerifyIntegrity(List<FileHash> savedFileHashes, List<FileHash> currentFileHashes, List<WhiteListFile> whiteListFiles, bool whiteList = true)
        {
            try
            {
                bool integrityCheckPassed = true;

                // Fewer files on disk than listed entries marks failure, but the loop below still
                // runs so that each missing file gets queued.
                if (savedFileHashes.Count > currentFileHashes.Count)
                {
                    MainWindow.LogsWriter("Failu skaits nesakrīt. Integritāte ir pārkāpta..");
                    integrityCheckPassed = false;
                }

                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var gta_sa = Path.Combine(baseDirectory, "bin\\resources");
                foreach (var savedFileHash in savedFileHashes)
                {
                    // Allow other tasks to execute before proceeding
                    await Task.Yield();
                    // Names are joined by plain concatenation, so a listed name must start with a
                    // separator. A name such as "\..\x.dll" resolves outside resources and is
                    // skipped rather than queued.
                    if (!IsInsideDirectory(gta_sa, gta_sa + savedFileHash.FileName))
                    {
                        MainWindow.LogsWriter("Fails '" + savedFileHash.FileName + "' ir ārpus resursu mapes un tiek izlaists.");
                        continue;
                    }
                    var currentFileHash = currentFileHashes.Find(fh => fh.FileName == gta_sa + savedFileHash.FileName);
                    var whiteListFile = whiteListFiles.Find(wl => wl.FileName == savedFileHash.FileName);

                    // Pārbauda tikai tad, ja failam ir atšķirīgs hash vai tā neeksistē
                    if (currentFileHash == null || currentFileHash.Hash != savedFileHash.Hash)
                    {
                        // A changed file is spared only when it exists, is whitelisted and
                        // whiteList is true; a missing file is queued in every case.
                        if (whiteList == false || currentFileHash == null || whiteListFile == null)
                        {
                            MainWindow.LogsWriter("Fails '" + gta_sa + savedFileHash.FileName + "' nav izgājis integritātes pārbaudi.");
                            string directory = Path.GetDirectoryName(gta_sa + savedFileHash.FileName);
                            // The key is the listed relative name, and the value is the folder the
                            // download should land in.
                            MainWindow.fileUrls.Add(savedFileHash.FileName, directory);
                            integrityCheckPassed = false;
                        }
                    }
                }

                foreach (var currentFileHash in currentFileHashes)
                {
                    await Task.Yield();

                    // Deletion ignores the whitelist: any scanned file with no hash-list entry is
                    // removed, whatever its content.
                    var savedFileHash = savedFileHashes.Find(fh => gta_sa + fh.FileName == currentFileHash.FileName);
                    if (savedFileHash == null)
                    {
                        MainWindow.LogsWriter("Fails '" + currentFileHash.FileName + "' izdzēsts, jo tas nebija sarakstos.");
                        File.Delete(currentFileHash.FileName);
                    }
                }

                return integrityCheckPassed;
            }
            catch (Exception ex)
            {
                MainWindow.LogsWriter("Kļūda atklāta VerifyIntegrity. Kļūdas būtība: " + ex);
                return false;
            }
        }

        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            // The trailing separator keeps a sibling folder from passing. For example,
            // C:\app\bin\resources becomes C:\app\bin\resources\, so C:\app\bin\resources2\a is
            // rejected.
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
