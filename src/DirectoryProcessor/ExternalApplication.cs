using System;
using System.Diagnostics;
using System.IO;

namespace DirectoryProcessor
{
    /// <summary>
    /// Runs an external program once per file system entry and returns its standard output as the
    /// field value.
    /// </summary>
    public class ExternalApplication<T>
        where T: FileSystemInfo
    {
        /// <summary>
        /// The delegate that creates the arugments to be passed to the external process.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public delegate string GenerateArgumentDelegate(T data);

        /// <summary>
        /// You may also set the standard library method using the GenerateArgumentStandard method. However as this is simply teh defauilt if not delegate is supplied sthis is not required.
        /// </summary>
        private GenerateArgumentDelegate generateArgument;
        public GenerateArgumentDelegate GenerateArgument
        {
            get
            {
                return generateArgument;
            }
            set
            {
                generateArgument = value;
            }
        }

        private string processFilename;

        /// <summary>
        /// The filename to be executed. Required. If using the FileSystemInfo class make sure the extension ends in .exe, .cmd, .bat.
        /// </summary>
        public string ProcessFilename
        {
            get
            {
                return processFilename;
            }
            set
            {
                processFilename = value;
            }
        }

        private string processArguments;

        public string ProcessArguments
        {
            get
            {
                return processArguments;
            }
            set
            {
                processArguments = value;
            }
        }

        /// <summary>
        /// The replace keyword that the GenerateArgumentStandard method uses to replace with the FileSystemInfo input. You may leave this default, in which case the argument will be [filename] or customise your FileSystemsInfo with a particular name.
        /// </summary>
        private string argumentFilenameKey = "[filename]";

        public string ArgumentFilenameKey
        {
            get 
            {
                return argumentFilenameKey;
            }
            set
            {
                argumentFilenameKey = value;
            }
        }

        private bool captureError;

        public bool CaptureError
        {
            get
            {
                return captureError;
            }
            set
            {
                captureError = value;
            }
        }


        public ExternalApplication(string filename)
        {
            // The standard generator is the default, so arguments are built even if none is set.
            generateArgument = generateArgumentStandard;
            processFilename = filename;
        }

        private string errorData;

        public string run(T f)
        {
            string returnValue = null;
            if (GenerateArgument!=null)
            {
                // UseShellExecute must be false for output redirection to work.
                Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = ProcessFilename;
                p.StartInfo.Arguments = generateArgument(f);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;

                if (CaptureError)
                {
                    p.StartInfo.RedirectStandardError = true;
                    errorData = null;
                    p.ErrorDataReceived += errorStreamHandler;
                }

                p.Start();

                if (captureError)
                {
                    // Standard error is read asynchronously while standard output is read to the
                    // end, so a child filling either pipe cannot block the other read.
                    p.BeginErrorReadLine();
                }
                string r = p.StandardOutput.ReadToEnd();
                // WaitForExit also waits for the asynchronous error reads to finish, so errorData
                // is complete before it is checked.
                p.WaitForExit();
                if (CaptureError && !String.IsNullOrEmpty(errorData))
                {
                    // Error text is appended after the output on the same line, with line breaks
                    // from stderr dropped.
                    r = r + " Error:" + errorData;
                }
                p.Close();
                returnValue = r;
            }
            return returnValue;
        }

        /// <summary>
        /// With no argument template the full path is passed quoted; otherwise every occurrence of
        /// the key in ProcessArguments is replaced by the unquoted path.
        /// </summary>
        private string generateArgumentStandard(FileSystemInfo f)
        {
            string data = f.FullName;
            string b = "";
            if (ProcessArguments == null)
            {
                b = "\"" + data + "\"";
            }
            else
            {
                b = ProcessArguments.Replace(ArgumentFilenameKey, data);
            }
            return b;
        }

        /// <summary>
        /// Null data marks the end of the stream, and empty lines are skipped.
        /// </summary>
        private void errorStreamHandler(object sendingProcess,DataReceivedEventArgs recievedData)
        {
            if (!String.IsNullOrEmpty(recievedData.Data))
            {
                if (errorData == null)
                {
                    errorData = "";
                }
                errorData += recievedData.Data;
            }
        }
    }

    /// <summary>
    /// If you know that the data you want will be in Files, Directories or a combination use one of these! Pity having multiple inheritance in C# eh? 
    /// </summary>
    public class ExternalApplicationFiles : ExternalApplication<FileInfo>
    {
        public ExternalApplicationFiles(string filename)
            : base(filename)
        {
        }
    }

    public class ExternalApplicationDirectory : ExternalApplication<DirectoryInfo>
    {
        public ExternalApplicationDirectory(string filename)
            : base(filename)
        {
        }
    }

    public class ExternalApplication : ExternalApplication<FileSystemInfo>
    {
        public ExternalApplication(string filename)
            : base(filename)
        {
        }
    }
}
