/*
 * Walks files and directories, running caller-supplied filter delegates to decide what to visit
 * and action delegates to produce results for each visited item. The public process overloads lead
 * into processDirectory or processSubFiles. processDirectory handles a directory's own files and
 * its subdirectories in the order FilesFirst sets, and recurses only when asked to. Each entry of
 * a multicast filter or action delegate is invoked separately, so every filter must pass and every
 * action contributes one result. The per-item result list goes to postActionProcessing, which
 * appends it to the compiled output when that is enabled and then hands it to ActionOutput.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DirectoryProcessor
{
    /// <summary>
    /// Call-back handler for actions / filters / output
    /// </summary>
    public class DirectoryProcessHandler
    {
        #region Delegates

        /// <summary>
        /// Filters return true to let an item through. When several are combined into one multicast
        /// delegate, each is still called, and callFileFilters or callDirectoryFilters ANDs their
        /// results.
        /// </summary>
        public delegate bool FileFilterDelegate(FileInfo info);
        public delegate bool DirectoryFilterDelegate(DirectoryInfo info);

        /// <summary>
        /// Actions return one result object per item. An action that throws is recorded as null and
        /// does not stop the walk.
        /// </summary>
        public delegate object FileActionDelegate(FileInfo info);
        public delegate object DirectoryActionDelegate(DirectoryInfo info);

        /// <summary>
        /// Receives the results of all actions for a single file or directory, in invocation-list
        /// order.
        /// </summary>
        public delegate void ActionOutputDelegate(List<object> actionResults);

        #endregion Delegates

        #region Delegate Properties

        /// <summary>
        /// Assigning replaces the whole set of filters; combine several with += to have each one
        /// applied.
        /// </summary>
        public FileFilterDelegate FileFilters
        {
            set
            {
                this.fileFilters = value; 
            }
            get
            { 
                return this.fileFilters; 
            }
        }

        public DirectoryFilterDelegate DirectoryFilters
        {
            set
            { 
                this.directoryFilters = value;
            }
            get
            {
                return this.directoryFilters; 
            }
        }

        public FileActionDelegate FileActions
        {
            set
            {
                this.fileActions = value;
            }
            get
            {
                return this.fileActions;
            }
        }

        public DirectoryActionDelegate DirectoryActions
        {
            set
            { 
                this.directoryActions = value; 
            }
            get
            {
                return this.directoryActions; 
            }
        }

        public ActionOutputDelegate ActionOutput
        {
            set
            {
                this.actionOutput = value;
            }
            get
            {
                return this.actionOutput;
            }
        }

        #endregion Delegate Properties

        #region Settings Properties

        /// <summary>
        /// Defaults to true, so a directory's own files are handled before any of its
        /// subdirectories.
        /// </summary>
        private bool FilesFirst
        {
            get { return this.filesFirst; }
            set { this.filesFirst = value; }
        }

        private bool filesFirst = true;

        /// <summary>
        /// Defaults to true, so a directory's actions run before its contents are walked
        /// (pre-order); false runs them after its subtree is finished (post-order).
        /// </summary>
        private bool DirectoryActionsFirst
        {
            get { return this.directoryActionsFirst; }
            set { this.directoryActionsFirst = value; }
        }

        private bool directoryActionsFirst = true;

        #endregion Settings Properties

        #region Compiled Result Properties

        /// <summary>
        /// Reports whether a compiled list exists. Setting true creates an empty list only when
        /// none exists, so results already gathered are kept; setting false drops the list and
        /// everything in it.
        /// </summary>
        public bool CompileOutput
        {
            get
            {
                return (this.compiledOutput != null);
            }
            set
            {
                if (value)
                {
                    if (this.compiledOutput == null)
                    {
                        this.clearCompiledOutput();
                    }
                }
                else
                {
                    this.compiledOutput = null;
                }
            }
        }

        /// <summary>
        /// Holds one inner list per file or directory that had actions, in the order they were
        /// processed.
        /// </summary>
        private List<List<object>> compiledOutput;

        #endregion Compiled Result Properties

        #region Private variables

        private FileFilterDelegate fileFilters;
        private DirectoryFilterDelegate directoryFilters;

        private FileActionDelegate fileActions;
        private DirectoryActionDelegate directoryActions;

        private ActionOutputDelegate actionOutput;

        /// <summary>
        /// This field is initialised before the constructor body runs, so it already exists when
        /// the constructor reads StandardOutput.
        /// </summary>
        private StandardOutput standardOutput = new StandardOutput();

        #endregion Private variables

        #region Constructors

        /// <summary>
        /// By default results are both written through the StandardOutput handler and compiled;
        /// either can be changed afterwards through ActionOutput and CompileOutput.
        /// </summary>
        public DirectoryProcessHandler()
        {
            // set other properties
            this.ActionOutput = this.StandardOutput.writeOutput;
            this.CompileOutput = true;
        }

        public StandardOutput StandardOutput
        {
            get
            {
                return this.standardOutput;
            }
        }

        #endregion Constructors

        #region Public functions

        /// <summary>
        /// Returns the live list rather than a copy, so later processing keeps adding to it; null
        /// when CompileOutput is false.
        /// </summary>
        public List<List<object>> getCompiledOutput()
        {
            return this.compiledOutput;
        }

        #endregion Public functions

        #region private functions
        private void clearCompiledOutput()
        {
            this.compiledOutput = new List<List<object>>();
        }
        #endregion private functions

        #region Main functions

        #region Single parameter functions

        /// <summary>
        /// Process the specified file
        /// </summary>
        /// <param name="file"></param>
        public void process(String file)
        { 
            // A path that is not an existing file is ignored without error.
            FileInfo f = null;
            if (File.Exists(file))
            {
                f = new FileInfo(file);
            }
            if (f != null)
            {
                FileInfo[] fi = new FileInfo[] { f };
                this.processSubFiles(fi);
            }
        }

        /// <summary>
        /// Process each specified file
        /// </summary>
        /// <param name="files"></param>
        public void process(FileInfo[] files)
        {
            // The array is sorted in place by full name before processing, so the caller's array
            // order changes.
            this.processSubFiles(files);
        }

        /// <summary>
        /// Call all directory processing methods
        /// </summary>
        /// <param name="directory"></param>
        public void process(string directory, bool subdirectories)
        {
            // Every exception is swallowed here and the walk stops at that point. This covers an
            // invalid path rejected by the DirectoryInfo constructor and any failure during the
            // walk, such as an access error or an exception from a filter or output handler.
            try
            {
                this.process(new DirectoryInfo(directory), subdirectories);
            }
            catch (Exception)
            {
            }
        }

        #endregion Single parameter functions

        #region Double parameter functions

        /// <summary>
        /// Call all directory processing methods
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="subdirectories"></param>
        public void process(DirectoryInfo directory, bool subdirectories)
        {
            this.processDirectory(directory, subdirectories);
        }

        #endregion Double parameter functions

        #endregion Main functions

        #region Private functions

        private void processDirectory(DirectoryInfo directory, bool subdirectories)
        {
            // A missing directory produces nothing.
            if (directory.Exists)
            {
                if (this.FilesFirst)
                {
                    this.processSubFiles(directory);
                    this.processSubDirectories(directory,subdirectories);
                }
                else
                {
                    this.processSubDirectories(directory, subdirectories);
                    this.processSubFiles(directory);
                }
            }
        }

        private void processSubFiles(DirectoryInfo directory)
        {
            FileInfo[] files = directory.GetFiles();
            this.processSubFiles(files);
        }

        private void processSubFiles(FileInfo[] files)
        {
            // Sorting by full name gives a repeatable processing order that does not depend on the
            // order the file system lists entries.
            Array.Sort<FileInfo>(files, this.compareFileInfoFullName);

            foreach (FileInfo info in files)
            {
                // make sure it exist
                if (info.Exists)
                {
                    // Only files still present reach the filters, and only those passing every
                    // filter reach the actions.
                    if (this.callFileFilters(info))
                    {
                        this.callFileActions(info);
                    }
                }
            }
        }

        private void processSubDirectories(DirectoryInfo directory, bool subdirectories)
        {
            // A subdirectory rejected by the directory filters is skipped together with its whole
            // subtree, because recursion happens only inside the filter check. Accepted ones have
            // their actions run before or after their contents, according to
            // DirectoryActionsFirst.
            DirectoryInfo[] sub_directories = directory.GetDirectories();
            // Sort the subdirectories by name
            Array.Sort<DirectoryInfo>(sub_directories, this.compareFileInfoFullName);
            // Process each subdirectory based on it's filtering result
            foreach (DirectoryInfo di in sub_directories)
            {
                // call/validate directory filters
                if (this.callDirectoryFilters(di))
                {
                    // process actions then directories if directory actions first
                    if (this.DirectoryActionsFirst)
                    {
                        this.callDirectoryActions(di);
                    }

                    // When subdirectories is false, only the immediate children are filtered and
                    // acted on; their own contents are never read.
                    if (subdirectories)
                    {
                        this.processDirectory(di, subdirectories);
                    }

                    // process actions then directories if directory actions last
                    if (!this.DirectoryActionsFirst)
                    {
                        this.callDirectoryActions(di);
                    }
                }
            }
        }

        // FileFilters invocation
        private bool callFileFilters(FileInfo info)
        {
            // Starting at true means that with no filters set, every item passes.
            bool res = true;

            if (this.FileFilters != null)
            {
                // Calling the multicast delegate directly would return only the last filter's
                // result, so each entry is called on its own.
                Delegate[] dList = this.FileFilters.GetInvocationList();
                foreach (FileFilterDelegate d in dList)
                {
                    // The non-short-circuit &= still calls the remaining filters after one returns
                    // false. An exception from a filter is not caught here and propagates to the
                    // caller.
                    res &= d(info);
                }
            }

            return res;
        }

        // DirectoryFilters invocation
        private bool callDirectoryFilters(DirectoryInfo info)
        {
            // Follows the same rule as callFileFilters: true when no directory filters are set,
            // otherwise the AND of all of them.
            bool res = true;

            if (this.DirectoryFilters != null)
            {
                Delegate[] dList = this.DirectoryFilters.GetInvocationList();
                foreach (DirectoryFilterDelegate d in dList)
                {
                    res &= d(info);
                }
            }

            return res;
        }

        // FileActions invocation
        private void callFileActions(FileInfo info)
        { 
            List<object> output = this.callFileActionsRaw(info);
            this.postActionProcessing(output);
        }

        private List<object> callFileActionsRaw(FileInfo info)
        {
            // Stays null when no actions are set, which tells postActionProcessing to record and
            // write nothing for this file.
            List<object> data = null;

            if (this.FileActions != null)
            {
                Delegate[] dList = this.FileActions.GetInvocationList();

                foreach (FileActionDelegate d in dList)
                {
                    if (data == null)
                    {
                        data = new List<object>();
                    }

                    object output = null;
                    try
                    {
                        // A throwing action leaves output null, so the list still has one slot per
                        // action. For example, with two actions where the second throws, the
                        // result is [firstResult, null].
                        output = d(info);
                    }
                    catch (Exception e)
                    {
                    }
                    // add/merge into output...
                    data.Add(output);
                }
            }

            return data;
        }

        // DirectoryActions invocation
        private void callDirectoryActions(DirectoryInfo info)
        {
            List<object> output = this.callDirectoryActionsRaw(info);
            this.postActionProcessing(output);
        }

        private List<object> callDirectoryActionsRaw(DirectoryInfo info)
        {
            // Mirrors callFileActionsRaw: null with no directory actions, otherwise one entry per
            // action, with null for any that threw.
            List<object> data = null;

            if (this.DirectoryActions != null)
            {
                Delegate[] dList = this.DirectoryActions.GetInvocationList();

                foreach (DirectoryActionDelegate d in dList)
                {
                    if (data == null)
                    {
                        data = new List<object>();
                    }

                    object output = null;
                    try
                    {
                        output = d(info);
                    }
                    catch (Exception e)
                    {
                    }

                    // add/merge into output...
                    data.Add(output);
                }
            }

            return data;
        }

        // post action process
        private void postActionProcessing(List<object> data)
        {
            // validate data
            if (data != null)
            {
                // save data
                if (this.CompileOutput && this.compiledOutput != null)
                {
                    // The same list object is both stored here and passed to ActionOutput below,
                    // so a handler that modifies it also changes the compiled entry.
                    this.compiledOutput.Add(data);
                }

                // write data
                if (this.ActionOutput != null)
                {
                    // ActionOutput can be set to null to compile results without writing them.
                    this.ActionOutput(data);
                }
            }
        }

        // comparing functions
        private int compareFileInfoFullName(FileSystemInfo fi1, FileSystemInfo fi2)
        {
            // Compares full paths with string.CompareTo, which is culture-sensitive and uses the
            // current culture, so the order can differ between cultures. Files and directories
            // share this comparer through FileSystemInfo.
            return fi1.FullName.CompareTo(fi2.FullName);
        }

        #endregion Private functions

    }
}
