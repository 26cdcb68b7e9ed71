/*
 * Deletes the oldest cached files, by creation date, from the app's local-folder subfolders whose
 * names start with "C", bringing the total down toward the configured limit.
 * startOldFileDeleteProcess queues the work on a thread-pool item and returns at once. A flag is
 * set before queuing and cleared at the end of the work, so a call made while a run is active just
 * returns. countCacheFiles walks the same folders to report the current total. The limit comes
 * from CustomSettings.getCacheLimit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace ChizroidM
{
    class CacheManage
    {
        /// <summary>
        /// Set by startOldFileDeleteProcess before it queues work, and cleared only at the end of
        /// that work item; volatile so the thread-pool thread's clear is seen by later callers.
        /// </summary>
        volatile bool isRunning = false;

        /// <summary>
        /// Logging hook whose body is empty, so every message passed here is discarded.
        /// </summary>
        static void log(string mes)
        {
        }

        public void startOldFileDeleteProcess()
        {
            if (isRunning)
            {
                log("Duplicate");
                return;
            }
            isRunning = true;
            // The returned operation is not awaited, so the caller continues while the scan and
            // deletions run on the thread pool.
            ThreadPool.RunAsync(async (workItem) =>
            {
                log("OldDeleteStart");
                int limitNum = CustomSettings.getCacheLimit();
                var allFiles = new List<StorageFile>();

                var folders = await App.localFolder.GetFoldersAsync();
                foreach (var item in folders)
                {
                    if (item.Name.StartsWith("C"))
                    {
                        var filesResult = await item.GetFilesAsync();
                        allFiles.AddRange(filesResult);
                    }
                }

                // For example, 10250 files with a limit of 10000 gives delCount 250; 9000 files
                // gives -1000, so the delete branch is skipped.
                var delCount = allFiles.Count - limitNum;
                log("all:" + allFiles.Count + ",keep:" + limitNum + ",delete:" + delCount);
                if (delCount > 0)
                {
                    // Ascending DateCreated puts the oldest files first, so those are the ones
                    // removed.
                    var sortedFilesByDate = allFiles.OrderBy(x => x.DateCreated);
                    int seqCount = 0;
                    foreach (var f in sortedFilesByDate)
                    {
                        try
                        {
                            #region デバッグログように時刻を取得 ちょっと時間がかかる
                            DateTimeOffset t = f.DateCreated;
                            #endregion

                            log("Delete:" + f.Path + "," + t);
                            await f.DeleteAsync();
                            log(" ->OK");
                        }
                        catch (Exception)
                        {
                            //アクセス中だと削除できない。次回に回す。
                        }
                        // The count grows even when DeleteAsync threw, so failed files count
                        // toward the stop conditions. Each run stops after 200 attempts or
                        // delCount attempts, whichever comes first. With delCount 250, one run
                        // tries 200 files and leaves 50 over the limit until a later call.
                        seqCount++;

                        //相対的な限度。 キャッシュ使用率の特殊なケースのときこれを消しすぎないため
                        if (seqCount >= 200 || seqCount >= delCount)
                            break;
                    }
                    log("OldDeleteFinish:" + seqCount);
                }
                else
                {
                    log("OldDelete Skip and finish");
                }
                // Reached after both branches, which lets the next call start a new run.
                isRunning = false;
            });
        }

        /// <summary>
        /// Counts only the files directly inside each "C…" subfolder, matching the set the delete
        /// run considers; the folders are read in sequence on the caller's context.
        /// </summary>
        public static async Task<int> countCacheFiles()
        {
            int count = 0;

            var folders = await App.localFolder.GetFoldersAsync();
            foreach (var item in folders)
            {
                if (item.Name.StartsWith("C"))
                {
                    var filesResult = await item.GetFilesAsync();
                    count += filesResult.Count;
                }
            }
            return count;
        }
    }
}
