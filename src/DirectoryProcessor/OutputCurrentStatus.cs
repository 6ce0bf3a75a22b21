/*
 * Prints a throttled progress report while files are processed. action counts each file and
 * remembers its path. Every OutputCount-th call to output then writes a timing line and that
 * remembered path to the console, and also to a log file when one was named. Times are measured
 * from the last reset, which the constructor calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DirectoryProcessor
{
    public class OutputCurrentStatus
    {
        DateTime start;
        DateTime last;

        long fileCount;
        StreamWriter logFile;
        int currentOutputCount;

        string filename ="";
        public long outputCount = 1;

        public OutputCurrentStatus(string logFileName)
        {
            reset();
            // Only an empty name disables the log. Any other name is opened with StreamWriter,
            // which replaces an existing file.
            if (logFileName!="")
            {
                logFile = new StreamWriter(logFileName);
            }
            else
            {
                logFile = null;
            }
        }

        ~OutputCurrentStatus()
        {
        }

        public void reset()
        {
            start = DateTime.Now;
            last = start;
        }

        public long OutputCount
        {
            get
            {
                return outputCount;
            }
            set 
            {
                outputCount = value;
            }
        }

        public object action(FileInfo info)
        {
            fileCount++;
            filename = StandardAttributes.fullPath(info);
            return null;
        }

        public void output(List<object> data)
        {
            // With OutputCount 100 and 250 calls, lines print on the 100th and 200th call, and an
            // OutputCount of zero makes the modulo throw. SPF is the average time since reset, so
            // 50 s over 100 files gives 0.50. ISPF divides the time since the previous line by
            // OutputCount.
            if (++currentOutputCount % OutputCount == 0)
            {
                DateTime now = DateTime.Now;
                TimeSpan elapsed = now - start;
                double secondsPerFile = elapsed.TotalSeconds / fileCount;

                TimeSpan sinceLast  = now - last;
                // Time since the previous status line, divided by the outputs in between.
                double secondsSinceLast = sinceLast.TotalSeconds / OutputCount;

                output(start.ToString("T") + "  - " + now.ToString("T") +" - " + fileCount.ToString("").PadLeft(7, ' ') + " - SPF: " + secondsPerFile.ToString("F") + " - ISPF: " + secondsSinceLast.ToString("F"), false);
                output(filename, true);
                last = now;
                // Cleared so that the next status line shows only a path recorded after this one.
                filename = "";
            }
        }
        private void output(string data, bool truncateLeft)
        {
            if (logFile != null)
            {
                // Each line is flushed at once, and any write error is ignored, so the console
                // output continues.
                try
                {
                    logFile.WriteLine(data);
                    logFile.Flush();
                }
                catch
                {
                }
            }
            // Using one column less than the buffer stops the line from wrapping. Paths keep their
            // right end: a 100-character path in a 79-column width shows its last 79 characters.
            int width = Console.BufferWidth-1;
            if (data.Length > width)
            {
                if (truncateLeft)
                {
                    Console.WriteLine(data.Substring(data.Length-width));
                }
                else
                {
                    Console.WriteLine(data.Substring(0,width));
                }
            }
            else
            {
                Console.WriteLine(data);
            }
        }
    }
}
