/*
 * Keeps two running totals, one for files and one for directories, that several threads may update
 * at once. Each total has its own Mutex. The increment methods take a FileSystemInfo and return an
 * object, so they can be attached where a per-entry action of that shape is expected. They return
 * the total read just after the increment, or null when ReturnCount is off. The reset methods set
 * a total back to zero through the same locked setters.
 */
using System.IO;
using System.Threading;


namespace DirectoryProcessor
{
    /// <summary>
    /// A simple store of a number. Typically used as part of the DirectoryProcessor when you need to keep track of the number of files or directories. 
    /// </summary>
    public class FileCounter
    {
        private long fileCount;
        private long directoryCount;

        public long FileCount
        {
            get
            {
                fileCountMutex.WaitOne();
                long count = fileCount;
                fileCountMutex.ReleaseMutex();
                return count;
            }
            private set
            {
                fileCountMutex.WaitOne();
                fileCount = value;
                fileCountMutex.ReleaseMutex();
            }
        }

        public long DirectoryCount
        {
            get
            {
                directoryCountMutex.WaitOne();
                long count = directoryCount;
                directoryCountMutex.ReleaseMutex();
                return count;
            }
            private set
            {
                directoryCountMutex.WaitOne();
                directoryCount = value;
                directoryCountMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Control whether the increment method returns a count number.
        /// </summary>
        private bool returnCount = true;
        /// <summary>
        /// When this is false, both increment methods still count but return null instead of the
        /// total.
        /// </summary>
        public bool ReturnCount
        {
            get
            {
                return returnCount;
            }
            set
            {
                returnCount = value;
            }
        }

        public void resetFileCount()
        {
            FileCount = 0;
        }

        public void resetDirectoryCount()
        {
            DirectoryCount = 0;
        }

        private System.Threading.Mutex fileCountMutex = new Mutex();
        public object incrementFileCount(FileSystemInfo i)
        {
            // The increment holds the Mutex while the property getter and setter take it again. A
            // Mutex can be re-entered by the thread that already owns it, so the nested WaitOne
            // calls do not block, and each one is matched by its own ReleaseMutex.
            fileCountMutex.WaitOne();
            FileCount++;
            fileCountMutex.ReleaseMutex();
            if (ReturnCount)
            {
                return FileCount;
            }
            else
            {
                return null;
            }
        }

        private System.Threading.Mutex directoryCountMutex = new Mutex();
        public object incrementDirectoryCount(FileSystemInfo i)
        {
            directoryCountMutex.WaitOne();
            DirectoryCount++;
            directoryCountMutex.ReleaseMutex();
            if (ReturnCount)
            {
                return DirectoryCount;
            }
            else
            {
                return null;
            }
        }
    }
}
