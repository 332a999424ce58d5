using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elutator.Tests
{
    /// <summary>Runs the start (example/Program) on a fresh copy of the sample input folder.</summary>
    internal static class SampleRun
    {
        static SampleRun()
        {
            // epercolator.exe is built beside the tests, with its run bit. Mono takes a program
            // found in the current directory by its bare name, which the validation folder it runs
            // in does not resolve; so, as with the start, the current directory is another one.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = Path.GetTempPath();
        }

        /// <summary>A copy of example/data in a new folder; edit may change psms.tsv's lines.</summary>
        internal static string CopyOfSampleData(Func<string[], IEnumerable<string>> edit = null)
        {
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            if (edit != null)
            {
                string psms = Path.Combine(folder, "psms.tsv");
                File.WriteAllLines(psms, edit(File.ReadAllLines(psms)).ToArray());
            }
            return folder;
        }

        /// <summary>A new empty folder.</summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "elutator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs both nodes; log is what they wrote to standard output.</summary>
        internal static Host Run(string folder, out string log, params string[] settings)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Example.Program.Run(folder, settings);
            }
            finally
            {
                Console.SetOut(console);
                log = output.ToString();
            }
        }

        /// <summary>The rows of the folder's psms.tsv by PeptideID, columns by name.</summary>
        internal static Dictionary<int, Dictionary<string, string>> SourcePsms(string folder)
        {
            string[] lines = File.ReadAllLines(Path.Combine(folder, "psms.tsv"));
            string[] header = lines[0].Split('\t');
            return lines.Skip(1).Select(l => l.Split('\t'))
                .ToDictionary(c => int.Parse(c[0]), c => Enumerable.Range(0, header.Length).ToDictionary(i => header[i], i => c[i]));
        }

        internal static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
