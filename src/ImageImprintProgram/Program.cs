/*
 * Console entry point that turns command-line flags into a chain of per-file actions on a
 * DirectoryProcessHandler, most of them bound to one shared ImageHasher. It then runs that chain
 * over a directory tree or over one file. Flags that add an action append it in the order given,
 * after the full path, which is registered first. The loop stops after the first help, licence,
 * version or invalid option. Paths are then normalised and the write-out directory is checked
 * before anything runs. Finally the log stream is closed and a key press is awaited unless -np was
 * given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.IO;
using DirectoryProcessor;
using ImageImprint;
using System.Security.Cryptography;

namespace ImageImprintProgram
{
    class Program
    {
        /// <summary>
        /// The module file name is shown in the usage text, and the assembly version is shown by
        /// -qv.
        /// </summary>
        static string ProgramName = Assembly.GetExecutingAssembly().GetName().Name;
        static string ProgramFilename = System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName;
        static string ProgramVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private const string commandOptionFile             = "-file";
        private const string commandOptionWorkingDirectory = "-d";
        private const string commandOptionSaveLog          = "-s";
        private const string commandOptionNotRecurive      = "-nr";
        private const string commandOptionFileSize         = "-fs";
        private const string commandOptionFullHash         = "-f";
        private const string commandOptionJpegHash         = "-j";
        private const string commandOptionJpegFirstFrameOnly="-jffo";
        private const string commandOptionSOSHash          = "-sos";
        private const string commandOptionWriteOut         = "-w";
        private const string commandOptionImage            = "-i";
        private const string commandOptionNoVerify         = "-nv";
        private const string commandOptionDebug            = "-debug";
        private const string commandOptionHashAlgorithm    = "-hash";
        private const string commandOptionHelp             = "-h";
        private const string commandOptionHelpWindows      = "/?";
        private const string commandOptionHelpFull         = "help";
        private const string commandOptionLicence          = "-l";
        private const string commandOptionLicenceFull      = "licence";
        private const string commandOptionVersion          = "-v";
        private const string commandOptionQueryVersion     = "-qv";
        private const string commandOptionNoPrompt         = "-np";

        static void Main(string[] args)
        {
            bool programRun = true;
            bool promptOnExit = true;
            bool directoryRecusive = true;
            string singleFile     = "";
            string workingDirectory = Environment.CurrentDirectory;
            string writeOutDirectory = "";

            // The defaults are MD5, every JPEG frame and image verification. Flags change these on
            // this one object before any file is processed, whatever their position in the
            // argument list.
            ImageHasher imageHasher = new ImageHasher();
            imageHasher.HashAlgorithm = new MD5CryptoServiceProvider();
            imageHasher.MultiFrame = true;
            imageHasher.VerifyImage = true;

            // The full path is the first action registered, before any flag adds more.
            // Tab-separated, unquoted fields are the default and are replaced by quoted commas
            // when -s is given.
            DirectoryProcessHandler dp = new DirectoryProcessHandler();
            dp.FileActions += DirectoryProcessor.StandardAttributes.fullPath;
            dp.StandardOutput.Encapsulation = StandardOutput.EncapsulationMethod.EncapsulateNone;
            dp.StandardOutput.FieldSeperator = "\t";
            FileStream fileStream=null;

            // With no arguments the tool runs as if -f -j -sos -i had been given.
            if (args.Length < 1)
            {
                args = new string[] { commandOptionFullHash, commandOptionJpegHash, commandOptionSOSHash, commandOptionImage };
            }
            else
            {
                for (int i =0; i<args.Length;i++)
                {
                    // Windows argument parsing treats a backslash before a closing quote as an
                    // escaped quote. A quoted path ending in a backslash, such as "C:\Images\",
                    // therefore arrives as C:\Images" and the trailing quote is turned back into
                    // the backslash.
                    if (args[i].EndsWith("\""))
                    {
                        args[i] = args[i].Remove(args[i].Length-1) + @"\";
                    }
                }
            }

            // Options are lower-cased and trimmed before matching, so -F equals -f. The value
            // after an option is also visited as an argument, which matters only if it spells an
            // option. Once programRun is cleared the loop ends, so later options are not examined.
            for (int index = 0; index < args.Length && programRun!=false; index++)
            {
                string arg = args[index].ToLower().Trim();
                // Help, licence, -qv and -v only print text and stop the run before any
                // processing.
                if (arg == commandOptionHelp || arg == commandOptionHelpWindows || arg == commandOptionHelpFull)
                {
                    displayUsage();
                    programRun = false;
                }
                if (arg == commandOptionLicence || arg == commandOptionLicenceFull)
                {
                    displayLicence();
                    programRun = false;
                }
                if (arg == commandOptionNoPrompt)
                {
                    promptOnExit = false;
                }
                if (arg == commandOptionNoVerify)
                {
                    // -nv only clears the hasher's VerifyImage flag and adds no action.
                    imageHasher.VerifyImage = false;
                }
                if (arg == commandOptionQueryVersion)
                {
                    displayVersions(ProgramVersion, imageHasher.JpegHashVersion);
                    programRun = false;
                }
                if (arg == commandOptionVersion)
                {
                    Console.WriteLine("Do not use \"-v\". Reserved for future use, currently no other versions avaliable.");
                    programRun = false;
                }
                if (arg == commandOptionFile)
                {
                    // The path must exist. If both -file and -d are given, the file is processed,
                    // and the directory serves only as the hasher's base directory.
                    if (args.Length>index+1 && File.Exists(args[index+1]))
                    {
                        singleFile = args[index + 1];
                    }
                    else
                    {
                        displayUsage("Invalid file to process (not specified or does not exist).");
                        programRun = false;
                    }
                }
                if (arg == commandOptionWorkingDirectory)
                {
                    if (args.Length > index + 1 && Directory.Exists(args[index + 1]))
                    {
                        workingDirectory = args[index + 1];
                    }
                    else
                    {
                        displayUsage("Invalid directory to process (not specified or does not exist).");
                        programRun = false;
                    }
                }
                if (arg == commandOptionSaveLog)
                {
                    // Switches the output to quoted comma-separated rows written to the log, and
                    // adds a status printer that reports progress on the console. Each -s adds
                    // another status printer.
                    if (args.Length > index + 1)
                    {
                        dp.StandardOutput.Encapsulation = DirectoryProcessor.StandardOutput.EncapsulationMethod.EncapsulateQuotes;
                        dp.StandardOutput.FieldSeperator = ",";

                        string logFile = args[index + 1];
                        // Append mode lets repeated runs add to one log, and FileShare.Read lets
                        // others read it while the tool writes. A later -s replaces an earlier one.
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                        fileStream = File.Open(logFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                        dp.StandardOutput.StandardOutputStream = fileStream;

                        // An empty name keeps the status printer off disk. Its output method
                        // prints on every OutputCount-th call, and OutputCount defaults to 1.
                        OutputCurrentStatus ocs = new OutputCurrentStatus("");
                        dp.FileActions += ocs.action;
                        dp.ActionOutput += ocs.output;
                    }
                    else
                    {
                        displayUsage("You need to specify a log file to write the data to.");
                        programRun = false;
                    }
                }
                if (arg == commandOptionNotRecurive)
                {
                    directoryRecusive = false;
                }
                // Each of these flags appends its action again every time it appears.
                if (arg == commandOptionFileSize)
                {
                    dp.FileActions += DirectoryProcessor.StandardAttributes.sizeAsString;
                }
                if (arg == commandOptionFullHash)
                {
                    dp.FileActions += imageHasher.fileHash;
                }
                if (arg == commandOptionJpegHash)
                {
                    dp.FileActions += imageHasher.jpegImageHash;
                }
                if (arg == commandOptionWriteOut)
                {
                    // Requires an existing directory. -j is searched for in the whole argument
                    // list, not only in earlier arguments, so the JPEG hash action is added once
                    // whether -j comes before or after -w.
                    if (args.Length > index + 1 && Directory.Exists(args[index + 1]))
                    {
                        writeOutDirectory = args[index + 1];
                        imageHasher.OutputDirectory = writeOutDirectory;

                        bool usingJpegHash = false;
                        foreach (string s in args)
                        {
                            if (s.ToLower().Trim() == commandOptionJpegHash)
                            {
                                usingJpegHash = true;
                            }
                        }
                        if (!usingJpegHash)
                        {
                            dp.FileActions += imageHasher.jpegImageHash;
                        }
                    }
                    else
                    {
                        displayUsage("Invalid directory to write out minimal JPEG's to (not specified or does not exist).");
                        programRun = false;
                    }
                }
                if (arg == commandOptionImage)
                {
                    dp.FileActions += imageHasher.imageHash;
                }
                if (arg == commandOptionDebug)
                {
                    dp.FileActions += imageHasher.debugJpegImageHash;
                }
                if (arg == commandOptionJpegFirstFrameOnly)
                {
                    imageHasher.MultiFrame = false;
                }
                if (arg == commandOptionSOSHash)
                {
                    dp.FileActions += imageHasher.jpegSosImageHash;
                }
                if (arg == commandOptionHashAlgorithm)
                {
                    if (args.Length > index + 1)
                    {
                        // Only md5 and sha1 are accepted, in any letter case. Anything else stops
                        // the run.
                        switch (args[index + 1].ToLower())
                        {
                            case "md5":
                                imageHasher.HashAlgorithm = new MD5CryptoServiceProvider();
                                break;
                            case "sha1":
                                imageHasher.HashAlgorithm = new SHA1CryptoServiceProvider();
                                break;
                            default:
                                displayUsage("Hash algorithm specifed is not valid.");
                                programRun = false;
                                break;
                        }
                    }
                    else
                    {
                        displayUsage("You must enter a hash algorithm or remove -hash to use the default.");
                        programRun = false;
                    }
                }
            }
            
            // Relative paths become absolute, and a trailing separator is added so the overlap
            // check compares whole folder names. Without it, C:\img would be found inside C:\img2
            // and an unrelated pair would be rejected. With it, C:\img\ is not found inside
            // C:\img2\.
            workingDirectory = Path.GetFullPath(workingDirectory);
            workingDirectory = directoryEndsSeparator(workingDirectory);

            if (writeOutDirectory != "")
            {
                writeOutDirectory = Path.GetFullPath(writeOutDirectory);
                writeOutDirectory = directoryEndsSeparator(writeOutDirectory);
                // A case-insensitive containment test in either direction rejects equal
                // directories and either one nested in the other, for example working C:\photos\
                // with write-out C:\photos\min\.
                if (workingDirectory.ToLower().Contains(writeOutDirectory.ToLower()) || writeOutDirectory.ToLower().Contains(workingDirectory.ToLower()))
                {
                    displayUsage("The input directory must not contain or be the same as the writeout directory.");
                    programRun = false;
                }
            }

            if (programRun)
            {
                imageHasher.BaseDirectory = workingDirectory;
                if (singleFile == "")
                {
                    dp.process(workingDirectory,directoryRecusive);
                }
                else
                {
                    dp.process(singleFile);
                }
            }
            // The log is closed on every path, including when a later option stopped the run after
            // -s had opened it.
            if (fileStream!=null)
            {
                fileStream.Close();
            }
            if (promptOnExit)
            {
                Console.Write("Press Any Key To Exit.");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Prints the reason, if one is given, followed by the option list. Each caller clears
        /// programRun itself.
        /// </summary>
        private static void displayUsage(string failureReason="")
        {
            if (failureReason!="")
            {
                Console.WriteLine(failureReason);
                Console.WriteLine();
                Console.WriteLine();
            }

            Console.WriteLine("Usage: " + ProgramFilename + " [options]");
            outputArg(commandOptionFile + " {file}", "The file to process. Only operates in either file or directory mode (file takes precedence).");
            outputArg(commandOptionWorkingDirectory + " {directory}", "The directory to process (must exist). If not supplied use current.");
            outputArg(commandOptionSaveLog + " {log}", "Save the hash data to file instead of displaying it, instead display status.");
            outputArg(commandOptionNotRecurive, "Don't recursively process subdirectories.");
            outputArg(commandOptionFileSize, "Write out file size.");
            outputArg(commandOptionFullHash, "Generate a full file hash.");
            outputArg(commandOptionJpegHash, "Generate a minimal valid jpeg file hash.");
            outputArg(commandOptionSOSHash,"Generate a hash using only SOS segment(s).");
            outputArg(commandOptionJpegFirstFrameOnly,"Only use the first frame in the JPEG image.");
            outputArg(commandOptionWriteOut + " {directory}","Write out the minimal jpeg files to this directory (implies -j if it is not used).");
            outputArg(commandOptionImage,"Generate a hash based on image data (generic for any image type).");
            outputArg(commandOptionNoVerify, "Do not verify images when using the generic image method.");
            outputArg(commandOptionDebug, "Run the debug tests on the JPEG hash code (takes time and doesn't produce any hashes but validates the minimal Jpeg hash produced).");
            outputArg(commandOptionHashAlgorithm + " {algorithm}", "Change the algorithm used to produce the hash (md5, sha1).");
            outputArg(commandOptionVersion + " {version}", "The jpeg imprint version to use.");
            outputArg(commandOptionQueryVersion, "Gets the program versions.");
            outputArg(commandOptionNoPrompt, "Do not prompt to enter a key on exit.");
            Console.WriteLine("");
            Console.WriteLine();
            Console.WriteLine("Status: Start - Current - Files Processed - SecondPerFiles - InstantaneousSPF");
            Console.WriteLine();
            Console.WriteLine("Example:  " + ProgramFilename+ " -d \"C:\\ \" -s \"C:\\ImageImprintLog.csv\" -f -j -i");
            Console.WriteLine();
        }

        /// <summary>
        /// Prints the assembly version and the JPEG imprint version reported by the hasher.
        /// </summary>
        private static void displayVersions(string programVersion, string jpegVersion)
        {
            Console.WriteLine("Program Version: " + programVersion);
            Console.WriteLine("Latest JPEG Imprint Version: " + jpegVersion);
        }

        /// <summary>
        /// Prints fixed licence and distribution text.
        /// </summary>
        private static void displayLicence()
        {
            Console.WriteLine("ImageImprint - Create Uniform Hashes For Image Files.");
            Console.WriteLine("Copyright (C) 2010 Fenririo (fenririo.com)");
            Console.WriteLine();
            Console.WriteLine("This program is free software: you can redistribute it and/or modify");
            Console.WriteLine("it under the terms of the GNU General Public License as published by");
            Console.WriteLine("the Free Software Foundation, either version 3 of the License, or");
            Console.WriteLine("(at your option) any later version.");
            Console.WriteLine();
            Console.WriteLine("This program is distributed in the hope that it will be useful,");
            Console.WriteLine("but WITHOUT ANY WARRANTY; without even the implied warranty of");
            Console.WriteLine("MERCHANTABILITY or FITNESS FOR A PARTICULAR PURPOSE.  See the");
            Console.WriteLine("GNU General Public License for more details.");
            Console.WriteLine();
            Console.WriteLine("You should have received a copy of the GNU General Public License");
            Console.WriteLine("along with this program.  If not, see <http://www.gnu.org/licenses/>.");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Distribution");
            Console.WriteLine();
            Console.WriteLine("This software may be downloaded from Fenririo's domain, currently located at:");
            Console.WriteLine("http://fenririo.com");
            Console.WriteLine();
            Console.WriteLine("Software and accompanying materials are Copyright (C) Fenririo 2010.");
        }

        private static void outputArg(string argument, string discription)
        {

            // An empty description prints a blank line, and the option name is skipped too.
            if (String.IsNullOrEmpty(discription))
            {
                Console.WriteLine(discription);
                return;
            }

            string[] words = discription.Split(new string[1] { " " }, StringSplitOptions.RemoveEmptyEntries);
            int longestWord = 0;
            foreach (string s in words)
            {
                if (s.Length > longestWord)
                {
                    longestWord = s.Length;
                }
            }

            {
                // The width is raised to at least 20 plus the longest word, so any word fits after
                // the 20-column indent.
                int bufferWidth = ((Console.BufferWidth < 20 + longestWord) ? (20 + longestWord) : Console.BufferWidth );

                // The option name fills a 20-column field, made of PadRight(19) plus a space. A
                // longer name pushes the description start further right.
                int currentLineLength = (argument.Length + 1 > 20 ? argument.Length + 1 : 20);
                Console.Write(argument.PadRight(19) + ' ');
                foreach (string s in words)
                {
                    // Wraps before a word that would reach the width. At width 80 with 70 columns
                    // used, a 12-letter word needs 83, so it goes to a new line indented 20
                    // columns.
                    if (currentLineLength + s.Length + 1 >= bufferWidth)
                    {
                        Console.WriteLine();
                        Console.Write(new String(' ', 20));
                        currentLineLength = 20;
                    }
                    currentLineLength += s.Length + 1;
                    Console.Write(s + " ");
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Adds the platform separator unless the path already ends in either separator, so C:\data
        /// becomes C:\data\. An empty string is returned unchanged.
        /// </summary>
        private static string directoryEndsSeparator(string directory)
        {
            if (directory != "")
            {
                char lastChar = directory[directory.Length - 1];
                if (lastChar != Path.DirectorySeparatorChar && lastChar != Path.AltDirectorySeparatorChar)
                {
                    directory = directory + Path.DirectorySeparatorChar;
                }
            }
            return directory;
        }
    }
}
