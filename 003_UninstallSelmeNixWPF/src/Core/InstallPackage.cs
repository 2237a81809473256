using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace UninstallSelmeNix_WPF.Core
{
    /// <summary>
    /// Static package helpers sharing one HttpClient for every download.
    /// </summary>
    internal class InstallPackage
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Recursively deletes files, then subfolders, then the folder itself. Read-only files or a
        /// missing folder throw.
        /// </summary>
        public static void ClearFolder(string folderName)
        {
            DirectoryInfo dir = new DirectoryInfo(folderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                // The recursive call removes the subfolder itself too.
                ClearFolder(di.FullName);
            }
            // By this point the folder is empty, so a non-recursive delete is enough.
            System.IO.Directory.Delete(folderName);
        }

        /// <summary>
        /// Throws HttpRequestException on a non-success status before the output file is created.
        /// FileMode.Create overwrites an existing file.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string outputPath)
        {
            using (HttpResponseMessage response = await client.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();

                using (FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fileStream);
                }
            }
        }

        /// <summary>
        /// Extracts first to a unique temp folder so a bad archive fails before anything reaches
        /// extractPath. Returns "" on success or the IOException message. Files copied before the
        /// error stay in place.
        /// </summary>
        public static string ExtractZipFile(string zipFilePath, string extractPath)
        {
            string result = "";
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Extract the ZIP file to the temporary folder
            ZipFile.ExtractToDirectory(zipFilePath, tempFolder);

            // Create the destination directory if it doesn't exist
            Directory.CreateDirectory(extractPath);

            // Copy files from the temporary folder to the destination folder
            try
            {
                // Copy files from the temporary folder to the destination folder
                CopyDirectory(tempFolder, extractPath);
            }
            catch (IOException ex)
            {
                // Handle the "file already exists" error
                result = ex.Message;
            }
            finally
            {
                // Clean up: Delete the temporary folder after copying
                Directory.Delete(tempFolder, true);
            }
            return result;
        }
        static void CopyDirectory(string sourceDir, string destinationDir)
        {
            // Create the destination directory if it doesn't exist
            Directory.CreateDirectory(destinationDir);

            // Copy all files from the source directory to the destination directory
            foreach (string sourceFile in Directory.GetFiles(sourceDir))
            {
                string destinationFile = Path.Combine(destinationDir, Path.GetFileName(sourceFile));
                // Overwrites existing files of the same name.
                File.Copy(sourceFile, destinationFile, true);
            }

            // Recursively copy subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string destinationSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
                CopyDirectory(subDir, destinationSubDir);
            }
        }
        /// <summary>
        /// Returns "" on success or an "Error: ..." text, and never throws. The process is started
        /// and not waited on.
        /// </summary>
        public static string RunExecutable(string exePath)
        {
            if (File.Exists(exePath))
            {
                try
                {
                    Process.Start(exePath);
                }
                catch (Exception ex)
                {
                    return "Error: " + ex.Message;
                }
                return "";
            }
            else
            {
                return "Error: File does not exists";
            }
        }
    }
}
