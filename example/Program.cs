/*
 * Builds a host on an input folder, runs ElutatorNode and then ReportPeptideValidatorNode over its
 * PSMs, and prints the results. Run attaches the elutator, applies the Name=Value settings,
 * attaches the validator, and then notifies each node that its parent has finished: first the
 * search node's PSMs go to the elutator, then the elutator's go to the validator. ResultLines
 * reads the PSMs and peptide groups back from the host once both nodes have returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CYDARIO.Elutator;
using HostStandIn;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.Proteomics;

namespace Example
{
    /// <summary>
    /// The host's part: loads an input folder, applies Name=Value settings, runs ElutatorNode and
    /// then ReportPeptideValidatorNode, and prints one line per PSM and per peptide group.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without an input folder the program prints usage to standard error and exits with
            // code 2, before any host is built.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe <input folder> [Name=Value ...]");
                return 2;
            }
            // Every argument after the folder is passed to Run as a setting, in command-line
            // order, so a later setting for the same name overwrites an earlier one.
            Host host = Run(args[0], args.Skip(1));
            foreach (string line in ResultLines(host))
            {
                Console.WriteLine(line);
            }
            return 0;
        }

        public static Host Run(string folder, IEnumerable<string> settings)
        {
            var host = new Host(folder);
            var elutator = host.Attach(new ElutatorNode(), 2);
            // The settings are parsed before either node is notified, so both runs see the new
            // values.
            foreach (string setting in settings)
            {
                Apply(host, elutator, setting);
            }
            var peptideValidator = host.Attach(new ReportPeptideValidatorNode(), 3);

            elutator.OnParentNodeFinished(host.SearchNode, new SingleResultsArguments(new[] { Host.PsmsDataType }, host.SearchNode));
            // The validator is notified only after the elutator's call has returned, and it is
            // given the elutator as its parent.
            peptideValidator.OnParentNodeFinished(elutator, new SingleResultsArguments(new[] { Host.PsmsDataType }, elutator));
            return host;
        }

        /// <summary>A parameter of the node (field name), else of a workflow node.</summary>
        private static void Apply(Host host, ProcessingNode node, string setting)
        {
            // The split is at the first '=', so "A=B=C" gives the name "A" and the value "B=C".
            int separator = setting.IndexOf('=');
            if (separator < 0)
                throw new ArgumentException("Setting is not Name=Value: " + setting);
            string name = setting.Substring(0, separator);
            // Type.GetField with no binding flags finds only public fields. A public field whose
            // value is not a Parameter gives null and throws below, without falling back to the
            // workflow nodes.
            FieldInfo field = node.GetType().GetField(name);
            // When the node has no field of that name, the first workflow node in list order that
            // has a parameter of that name supplies it.
            Parameter parameter = field != null
                ? field.GetValue(node) as Parameter
                : host.Workflow.ProcessingNodes.Where(n => n.Parameters.ContainsKey(name)).Select(n => n.Parameters[name]).FirstOrDefault();
            if (parameter == null)
                throw new ArgumentException("Unknown parameter: " + name);
            parameter.Parse(setting.Substring(separator + 1));
        }

        /// <summary>
        /// PSM id T|D sequence main-score confidence predicted-RT delta-RT, then
        /// GROUP T|D sequence modifications confidence.
        /// </summary>
        public static IEnumerable<string> ResultLines(Host host)
        {
            // First throws InvalidOperationException if the search node reports no score flagged
            // as main.
            string mainScore = host.SearchNode.ProcessingNodeInfo.Scores.First(s => s.IsMainScore).Name;
            foreach (PeptideSpectrumMatch psm in host.Psms.OrderBy(p => p.PeptideID))
            {
                // A value missing from AdditionalValues comes back as null, which Format prints as
                // an empty field, so every PSM line keeps eight tab-separated columns.
                yield return string.Join("\t", "PSM", psm.PeptideID, psm is DecoyPeptideSpectrumMatch ? "D" : "T", psm.Sequence,
                    Format(psm.AdditionalValues.GetValue(mainScore)), psm.MatchConfidence,
                    Format(psm.AdditionalValues.GetValue("Predicted RT")), Format(psm.AdditionalValues.GetValue("Delta RT")));
            }
            // False sorts before true, so target groups come first, then decoy groups, each sorted
            // by ordinal sequence comparison.
            foreach (ReportPeptideGroup group in host.PeptideGroups.OrderBy(g => g is DecoyPeptideGroup).ThenBy(g => g.Sequence, StringComparer.Ordinal))
            {
                // Confidence is printed with its own ToString, not through Format.
                yield return string.Join("\t", "GROUP", group is DecoyPeptideGroup ? "D" : "T", group.Sequence, group.Modifications,
                    group.AdditionalValues.GetValue("Confidence"));
            }
        }

        private static string Format(object value)
        {
            // A non-null value must be a boxed double, or the cast throws. For example, 3.14159
            // prints as "3.14", with '.' as the separator in every culture.
            return value == null ? "" : ((double)value).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
