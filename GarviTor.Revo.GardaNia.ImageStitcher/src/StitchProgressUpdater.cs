/*
 * Watches a directory for progress*.log files and reports stitching progress through a callback.
 * The first created or changed log whose first line yields a "total" value becomes the tracked
 * file, and that total is kept. Later changes to that same file re-read its "current" value and
 * pass "Stitching Image X of Y..." to the callback. Once a file is tracked, changes to other logs
 * are ignored for the life of the instance. No events arrive until Start enables raising.
 */
using System;
using System.IO;

namespace GarviTor.Revo.GardaNia.ImageStitcher
{
    public class StitchProgressUpdater
    {
        /// <summary>
        /// Keys searched for in the log's first line. The value is the text between the key and the
        /// next comma, so "total":12, gives 12.
        /// </summary>
        private const string s_TotalFilesID = @"""total"":";
        private const string s_CurrentFileCountID = @"""current"":";

        private FileSystemWatcher m_FileWatcher;
        private Action<string> m_UpdateAction;

        private string m_CurrentLogFilePath = "";
        private bool m_NewProgressLogCreated;
        private uint m_TotalFilesToBeCreated;

        public StitchProgressUpdater(string path, Action<string> OnUpdate)
        {
            m_NewProgressLogCreated = false;
            m_CurrentLogFilePath = "";
            m_TotalFilesToBeCreated = 0;

            m_UpdateAction = OnUpdate;
            m_FileWatcher = new FileSystemWatcher
                {
                    Path = path,
                    Filter = "progress*.log"
                };
            m_FileWatcher.Changed += OnChanged;
            m_FileWatcher.Created += OnCreated;  
        }

        public void Start()
        {
            m_FileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Builds and starts an updater in one call. The instance is not returned to the caller.
        /// </summary>
        public static void StartUpdater(string path, Action<string> OnUpdate)
        {
            var progressUpdater = new StitchProgressUpdater(path, OnUpdate);
            progressUpdater.Start();
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // Until a log is tracked, a change event only tries to adopt the file and reports no
            // count on that read.
            if (!m_NewProgressLogCreated)
            {
                InitialiseValuesForNewFile(e.FullPath);
                return;
            }

            if(e.FullPath == m_CurrentLogFilePath)
            {
                UpdateFileCount();
                return;
            }
        }
        private void OnCreated(object source, FileSystemEventArgs e)
        {
            if (!m_NewProgressLogCreated)
            {
                // A newly created file is adopted and its current count is reported at once if its
                // total parses.
                if (InitialiseValuesForNewFile(e.FullPath))
                {
                    UpdateFileCount();
                }
            }
        }

        private bool InitialiseValuesForNewFile(string filePath)
        {
            uint totalFilesToBeCreated;
            if (ReadUIntFromProgressLog(filePath, s_TotalFilesID, out totalFilesToBeCreated))
            {
                m_TotalFilesToBeCreated = totalFilesToBeCreated;
                m_NewProgressLogCreated = true;
                m_CurrentLogFilePath = filePath;
                return true;
            }
            return false;
        }

        private bool ReadUIntFromProgressLog(string filePath, string valueId, out uint value)
        {
            value = 0;
            try
            {
                // Any failure here returns false with value 0 because the catch swallows it.
                // Examples are a missing file, a file locked by its writer, or an empty file where
                // ReadLine returns null.
                using (var sr = new StreamReader(filePath))
                {
                    string firstLine = sr.ReadLine();
                    int totalFilesTextIndex = firstLine.IndexOf(valueId);
                    if (totalFilesTextIndex >= 0)
                    {
                        int endOfTotalFilesValueIndex = firstLine.IndexOf(',', totalFilesTextIndex);
                        // A comma must follow the key. A value at the end of the line with no
                        // comma after it is not read.
                        if (endOfTotalFilesValueIndex > 0)
                        {
                            int startIndex = totalFilesTextIndex + valueId.Length;
                            string totalFilesString = firstLine.Substring(startIndex, endOfTotalFilesValueIndex - startIndex);
                            if (UInt32.TryParse(totalFilesString, out value))
                            {
                                return true;
                            }

                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private void UpdateFileCount()
        {
            uint currentFileCount;

            if(ReadUIntFromProgressLog(m_CurrentLogFilePath, s_CurrentFileCountID, out currentFileCount))
            {
                // FileSystemWatcher raises its events on thread pool threads, so the callback runs
                // there rather than on the caller's thread.
                m_UpdateAction?.Invoke(string.Format("Stitching Image {0} of {1}...", currentFileCount, m_TotalFilesToBeCreated));
            }           
        }
    }
}
