/*
 * Downloads the files picked in the Drive browser, one after another, into uniquely named temp
 * files. It shows a progress window that can be cancelled, then hands the temp paths and their
 * Drive names to the import listener. StartFileDownload must run first, because it creates the
 * cancel source and progress bar that the other methods use. Failed files are collected and shown
 * in one error box before the listener is called. A file that comes back with a path after a
 * cancel is deleted, and the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using Google.Apis.Drive.v2;
using Google.Apis.Download;

using FileSystemUI.ViewModels;
using OutputWebUtils;
using GoogleDrive.Properties;
using GoogleDrive.Windows;
using TechSmith.ExtensibilityFramework.Plugins.Import;

namespace GoogleDrive
{
    /// <summary>
    /// Derives from DispatcherObject, so Dispatcher belongs to the thread that built the instance;
    /// progress updates and the listener call are queued there.
    /// </summary>
    internal sealed class DriveFileDownloader : DispatcherObject
    {
        private readonly List<FileSystemFolderViewModel> _files;
        private readonly IImportListener _listener;
        /// <summary>
        /// Names of files whose download failed, filled by DownloadFileAsync and read once after
        /// the loop.
        /// </summary>
        private readonly List<string> _failedFileNames = new();
        private ProgressBar _progressBar;
        /// <summary>
        /// Created anew by each StartFileDownload; the progress bar's Cancel event trips it, and
        /// its token goes to every download.
        /// </summary>
        private CancellationTokenSource _downloadCanceled;

        public DriveFileDownloader(List<FileSystemFolderViewModel> files, IImportListener listener)
        {
            _files = files;
            _listener = listener;
        }

        public async Task StartFileDownload(IntPtr parentHwnd)
        {
            _downloadCanceled = new CancellationTokenSource();

            // Create progress bar
            _progressBar = new ProgressBar();
            new WindowInteropHelper(_progressBar).Owner = parentHwnd;
            _progressBar.SetTotalItems(_files.Count);
            _progressBar.Show();
            // The check keeps repeated Cancel clicks from cancelling the same source again.
            _progressBar.Cancel += (_, _) =>
            {
                if (!_downloadCanceled.IsCancellationRequested)
                {
                    _downloadCanceled.Cancel();
                }
            };

            await DownloadFilesAsync();

            // The window closes once the listener call is queued; OpenFilesInEditor uses
            // BeginInvoke and does not wait for it.
            _progressBar.Close();
        }

        private async Task DownloadFilesAsync()
        {
            // Parallel lists: the same index pairs a temp path with the Drive name it came from.
            List<string> tempFiles = [];
            List<string> originalFiles = [];

            int fileNumber = 1;
            foreach (var file in _files)
            {
                // The label counts from 1, so the second of five files shows 2; the bar restarts
                // at zero for each file.
                _progressBar.UpdateCountLabel(fileNumber++);
                _progressBar.ReportProgress(0);
                var filePath = await DownloadFileAsync(file);
                
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (!_downloadCanceled.IsCancellationRequested)
                    {
                        tempFiles.Add(filePath);
                        originalFiles.Add(file.Name);
                    }
                    else
                    {
                        File.Delete(filePath);
                        break;
                    }
                }
            }

            if (_failedFileNames.Count > 0)
            {
                ReportFailedFiles();
            }

            // Runs even after a cancel or when every download failed, passing whatever was
            // collected so far.
            OpenFilesInEditor(tempFiles, originalFiles);
        }

        private void ReportFailedFiles()
        {
            // One failed name per line, then a blank line, the reason header and three
            // tab-indented reasons.
            string failedFileStringList = string.Empty;
            _failedFileNames.ForEach((fileName) =>
            {
                failedFileStringList += fileName + "\n";
            });

            failedFileStringList += $"\n{Resources.ERROR_IMPORT_FAILED_REASON_HEADER}\n\n\t" +
                                    $"{Resources.ERROR_IMPORT_FAILED_REASON_LIMIT}\n\t" +
                                    $"{Resources.ERROR_IMPORT_FAILED_REASON_PERMISSION}\n\t" +
                                    $"{Resources.ERROR_IMPORT_FAILED_REASON_INTERNET}";

            // Invoke waits for the box call to return, so the listener is reached only afterwards.
            GoogleDriveOutput.UIThreadDispatcher.Invoke(() =>
            {
                ErrorMessageBox.ShowMessageBox(Resources.ERROR_IMPORT_FORM_TITLE, Resources.ERROR_IMPORT_FAILED_HEADER, failedFileStringList);
            });
        }

        private async Task<string> DownloadFileAsync(FileSystemFolderViewModel file)
        {
            // Each file gets its own Drive service, built from the shared OAuth initializer and
            // disposed when this method returns.
            using var driveService = new DriveService(OAuthHelper.Instance.GetInitializer());
            var downloader = new MediaDownloader(driveService);
            downloader.ProgressChanged += (progress) =>
            {
                // Percent received: 512 of 2048 bytes gives 25. Values outside 0 to 100, such as
                // when received bytes pass the listed size, are dropped.
                double percent = (double)progress.BytesDownloaded * 100 / file.FileSizeAsDouble;
                if (percent >= 0 && percent <= 100)
                {
                    // Progress comes on a download thread; the bar belongs to the UI thread.
                    Dispatcher.BeginInvoke(new Action(() => _progressBar.ReportProgress((int)percent)));
                }
            };

            // A fresh GUID name keeps two Drive files with the same name apart; CreateNew throws
            // rather than overwrite an existing file.
            var filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + file.Extension);
            var fileStream = new FileStream(filePath, FileMode.CreateNew);
            try
            {
                var downloadResult = await downloader.DownloadAsync(file.DownloadUrl, fileStream, _downloadCanceled.Token);
                if (downloadResult.Status != DownloadStatus.Completed)
                {
                    // No path for a failed download, so it is only in the failure list.
                    _failedFileNames.Add(file.Name);
                    return null;
                }
            }
            catch
            {
                // A cancelled download returns its path, so the caller deletes it and stops; any
                // other failure gives no path and goes to the failure list.
                if (_downloadCanceled.IsCancellationRequested)
                {
                    return filePath;
                }
                _failedFileNames.Add(file.Name);
                return null;
            }
            finally
            {
                fileStream.Close();
            }
            
            return filePath;
        }

        private void OpenFilesInEditor(List<string> tempFiles, List<string> originalFiles)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This has to run on the main application UI thread because it potentially
                // involves UI creation.
                try
                {
                    // The third argument is true only when at least one file was saved.
                    _listener.ImportComplete(tempFiles.ToArray(), originalFiles.ToArray(), tempFiles.Count > 0);
                }
                catch (COMException)
                {
                    //Okay
                }
            }));
        }
    }
}
