// Stand-in for System.Printing (the Windows spooler API, not in Mono): the members the program
// calls, answering from this machine's spooler, CUPS, through its lpstat and cancel commands.
// The queues are the installed printers, a stopped queue is in error, and a queue's jobs are its
// pending jobs.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Printing
{
    public enum PrintSystemDesiredAccess
    {
        None = 0,
        UsePrinter = 8,
        AdministrateServer = 983041,
        AdministratePrinter = 983052
    }

    public class PrintServer
    {
        public PrintServer()
        {
        }

        /// <summary>
        /// The requested access is ignored in this stub, unlike System.Printing, which opens the
        /// local print server with those rights; every call here just runs the CUPS commands.
        /// </summary>
        public PrintServer(PrintSystemDesiredAccess desiredAccess)
        {
        }

        public PrintQueueCollection GetPrintQueues()
        {
            var queues = new PrintQueueCollection();
            foreach (string line in Cups.Run("lpstat", "-p"))
            {
                string[] parts = line.Split(' ');
                if (parts.Length > 2 && parts[0] == "printer")
                    queues.Add(new PrintQueue(parts[1], line.Contains(" disabled")));
            }
            return queues;
        }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            // A name that matches no installed printer gives null in this stub, where
            // System.Printing throws a PrintQueueException.
            return GetPrintQueues().Find(q => q.FullName == printQueueName);
        }
    }

    public class LocalPrintServer : PrintServer
    {
    }

    public class PrintQueueCollection : List<PrintQueue>
    {
    }

    public class PrintJobInfoCollection : List<PrintSystemJobInfo>
    {
    }

    public class PrintQueue
    {
        internal PrintQueue(string name, bool stopped)
        {
            FullName = name;
            IsInError = stopped;
        }

        public string FullName { get; private set; }

        public bool IsInError { get; private set; }

        public void Refresh()
        {
            PrintQueue current = new PrintServer().GetPrintQueue(FullName);
            IsInError = current == null || current.IsInError;
        }

        public PrintJobInfoCollection GetPrintJobInfoCollection()
        {
            var jobs = new PrintJobInfoCollection();
            foreach (string line in Cups.Run("lpstat", "-o " + FullName))
            {
                string job = line.Split(' ')[0];
                int id;
                if (job.StartsWith(FullName + "-") && int.TryParse(job.Substring(FullName.Length + 1), out id))
                    jobs.Add(new PrintSystemJobInfo(job, id));
            }
            return jobs;
        }
    }

    public class PrintSystemJobInfo
    {
        private readonly string name;

        internal PrintSystemJobInfo(string name, int id)
        {
            this.name = name;
            JobIdentifier = id;
        }

        public int JobIdentifier { get; private set; }

        public void Cancel()
        {
            Cups.Run("cancel", name);
        }
    }

    internal static class Cups
    {
        internal static List<string> Run(string command, string arguments)
        {
            var lines = new List<string>();
            var info = new ProcessStartInfo(command, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["LANG"] = "C";
            using (Process process = Process.Start(info))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lines.Add(line);
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
            return lines;
        }
    }
}
