/*
 * Runs the whole plug-in job end to end on fresh copies of the sample input through SampleRun and
 * checks what it leaves behind. Before a run, a copy may have its psms.tsv lines edited, and each
 * run may take parameter overrides as "Name=value" strings. A run returns the host holding the
 * PSMs and gives back the log text. SourcePsms reads the input rows keyed by PeptideID, so each
 * result can be compared with the search's own values and with its SearchDepth (1 for the first
 * search, 2 for the second). The tests check confidences, values in AdditionalValues, log messages
 * and the folders written under scratch and scratch_Elutator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostStandIn;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.Proteomics;
using Xunit;

namespace Elutator.Tests
{
    /// <summary>One test per job, through the start on the sample input folder.</summary>
    public class JobTests
    {
        /// <summary>
        /// Only non-decoy rows with an AmandaScore of 60 or more count as good targets.
        /// </summary>
        private static bool IsGoodTarget(Dictionary<string, string> row)
        {
            // The sample's true matches score 60 and more, its random ones less.
            return row["Decoy"] == "0" && SampleRun.Number(row["AmandaScore"]) >= 60;
        }

        [Fact]
        public void ValidatesPsmsWithDefaultParameters()
        {
            // A selenocysteine (U), a residue without a mass here, fails the feature extraction of
            // spectrum 2 of A.mgf; its PSMs are left out, the others are validated.
            string folder = SampleRun.CopyOfSampleData(lines => lines.Select(l => l.StartsWith("2\t") ? l.Replace("PILWLNPK", "PIUWLNPK") : l));
            var source = SampleRun.SourcePsms(folder);
            string log;
            Host host = SampleRun.Run(folder, out log);
            // These counts are those of the sample's first-search matches of A.mgf.
            Assert.Contains("first search with 118 target and 20 decoy matches for file A.mgf", log);
            // Every PSM of that spectrum stays at None, not only the edited one.
            Assert.All(host.Psms.Where(p => p.SpectrumFileName == "A.mgf" && p.FirstScan == 2), p => Assert.Equal(MatchConfidence.None, p.MatchConfidence));

            var firstSearch = host.Psms.Where(p => source[p.PeptideID]["SearchDepth"] == "1").ToList();
            // No decoy may be promoted to High.
            Assert.DoesNotContain(host.Psms, p => p is DecoyPeptideSpectrumMatch && p.MatchConfidence == MatchConfidence.High);
            var good = firstSearch.Where(p => IsGoodTarget(source[p.PeptideID])).ToList();
            // At least 90% of the good first-search targets must reach High.
            Assert.True(good.Count(p => p.MatchConfidence == MatchConfidence.High) >= 0.9 * good.Count);
            // The validated scores replace the search's.
            Assert.Contains(firstSearch, p => SampleRun.Number(source[p.PeptideID]["AmandaScore"]) != (double)p.AdditionalValues.GetValue("AmandaScore"));
            // One validation per spectrum file, each with epercolator's results beside its features.
            string[] validations = Directory.GetDirectories(Path.Combine(folder, "scratch"), "*.ElutatorValidation");
            // The sample holds two spectrum files, A.mgf and B.mgf, so there is one validation
            // folder per file.
            Assert.Equal(2, validations.Length);
            Assert.All(validations, v => Assert.True(File.Exists(Path.Combine(v, "tagfirstNoRt.txt")) && File.Exists(Path.Combine(v, "revfirstNoRt.txt"))));
        }

        [Fact]
        public void FdrOnPeptideLevelCountsEachPeptideOnce()
        {
            string folder = SampleRun.CopyOfSampleData();
            string log;
            var psmLevel = SampleRun.Run(folder, out log).Psms.ToDictionary(p => p.PeptideID, p => p.MatchConfidence);
            // The second run uses its own copy, so the two runs share no files.
            Host host = SampleRun.Run(SampleRun.CopyOfSampleData(), out log, "LevelFDR=peptides");

            // Counting each peptide once must change the confidence of at least one PSM compared
            // with the PSM-level run.
            Assert.Contains(host.Psms, p => p.MatchConfidence != psmLevel[p.PeptideID]);
            Assert.Contains(host.Psms, p => p.MatchConfidence == MatchConfidence.High);
        }

        [Fact]
        public void CombinesTheSpectrumFilesIntoOneValidation()
        {
            string folder = SampleRun.CopyOfSampleData();
            string log;
            // With ValidationPerFile=false, both files go into a single validation.
            Host host = SampleRun.Run(folder, out log, "ValidationPerFile=false");

            string validation = Directory.GetDirectories(Path.Combine(folder, "scratch"), "*.ElutatorValidation").Single();
            Assert.True(File.Exists(Path.Combine(validation, "tagfirstNoRt.txt")));
            // Rows of both files, told apart by their scan-number offsets.
            Assert.Equal(2, File.ReadLines(Path.Combine(validation, "firstNoRt.txt")).Skip(1)
                .Select(l => int.Parse(l.Split('\t')[2]) > 1000000).Distinct().Count());
            Assert.All(new[] { "A.mgf", "B.mgf" }, f => Assert.Contains(host.Psms, p => p.SpectrumFileName == f && p.MatchConfidence == MatchConfidence.High));
        }

        [Fact]
        public void TellsDecoysByProteinDescription()
        {
            string folder = SampleRun.CopyOfSampleData();
            var source = SampleRun.SourcePsms(folder);
            string log;
            // Without a decoy database, decoys are told apart by their proteins alone.
            Host host = SampleRun.Run(folder, out log, "DecoyDatabaseGeneration=false");

            // Decoys are the target-table PSMs whose proteins all start with ">REV".
            int revOnly = source.Values.Count(r => r["SpectrumFile"] == "A.mgf" && r["SearchDepth"] == "1" && r["Decoy"] == "0"
                && r["Proteins"].Split(';').All(d => d.StartsWith(">REV")));
            int targets = source.Values.Count(r => r["SpectrumFile"] == "A.mgf" && r["SearchDepth"] == "1" && r["Decoy"] == "0") - revOnly;
            Assert.Contains(string.Format("first search with {0} target and {1} decoy matches for file A.mgf", targets, revOnly), log);
            // The PSMs of the decoy table keep None in this mode.
            Assert.All(host.Psms.OfType<DecoyPeptideSpectrumMatch>(), p => Assert.Equal(MatchConfidence.None, p.MatchConfidence));
            Assert.Contains(host.Psms, p => p.MatchConfidence == MatchConfidence.High);
        }

        [Fact]
        public void PredictsRetentionTimesFromTheModelFile()
        {
            string folder = SampleRun.CopyOfSampleData();
            var source = SampleRun.SourcePsms(folder);
            string log;
            Host host = SampleRun.Run(folder, out log, "SSRCalcParamFile=" + FeatureRuleTests.ModelFile, "HighConfThreshold=0.1", "MiddleConfThreshold=0.2");

            // No "not found" message means the model file was read.
            Assert.DoesNotContain("not found", log);
            var firstSearch = host.Psms.Where(p => source[p.PeptideID]["SearchDepth"] == "1").ToList();
            // Every first-search PSM gets a predicted RT from the model.
            Assert.All(firstSearch, p => Assert.NotNull(p.AdditionalValues.GetValue("Predicted RT")));
            Assert.Contains(firstSearch, p => Math.Abs((double)p.AdditionalValues.GetValue("Delta RT")) > 0.1);
            // Predicted plus delta is the observed RT: the same for all PSMs of one spectrum.
            Assert.All(firstSearch.GroupBy(p => p.SpectrumFileName + p.FirstScan), g => Assert.Single(g
                .Select(p => Math.Round((double)p.AdditionalValues.GetValue("Predicted RT") + (double)p.AdditionalValues.GetValue("Delta RT"), 6)).Distinct()));
        }

        [Fact]
        public void MissingModelFileTurnsRetentionTimeOff()
        {
            string log;
            Host host = SampleRun.Run(SampleRun.CopyOfSampleData(), out log, "SSRCalcParamFile=/nonexistent.model");

            // The missing path appears in the log inside angle brackets.
            Assert.Contains("Retention time model file </nonexistent.model> not found", log);
            Assert.All(host.Psms, p => Assert.Null(p.AdditionalValues.GetValue("Predicted RT")));
            // Validation still runs without retention time and still gives High matches.
            Assert.Contains(host.Psms, p => p.MatchConfidence == MatchConfidence.High);
        }

        [Fact]
        public void ValidatesSecondSearchMatchesApart()
        {
            string folder = SampleRun.CopyOfSampleData();
            var source = SampleRun.SourcePsms(folder);
            string log;
            Host host = SampleRun.Run(folder, out log);

            var secondSearch = host.Psms.Where(p => source[p.PeptideID]["SearchDepth"] == "2").ToList();
            // The second-search matches of A.mgf are validated on their own and reach High.
            Assert.Contains(secondSearch, p => p.SpectrumFileName == "A.mgf" && p.MatchConfidence == MatchConfidence.High);
            // B.mgf has 5 second-search matches and no decoy among them.
            Assert.Contains("No decoy matches found, validation for the second search disabled", log);
            // With the second-search validation of B.mgf turned off, its second-search PSMs stay
            // at None.
            Assert.All(secondSearch.Where(p => p.SpectrumFileName == "B.mgf"), p => Assert.Equal(MatchConfidence.None, p.MatchConfidence));
            // Only A.mgf's validation writes second-search files, so exactly one folder holds
            // secondNoRt.txt.
            string validationA = Directory.GetDirectories(Path.Combine(folder, "scratch"), "*.ElutatorValidation")
                .Single(d => File.Exists(Path.Combine(d, "secondNoRt.txt")));
            Assert.True(File.Exists(Path.Combine(validationA, "tagsecondNoRt.txt")));
        }

        [Fact]
        public void SavesPreliminaryFeaturesWithInvariantNumbers()
        {
            string folder = SampleRun.CopyOfSampleData();
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // In the German culture a comma is the decimal separator, which would show up in the
            // saved numbers if they were written with the current culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            string log;
            try
            {
                SampleRun.Run(folder, out log, "SavePreFeatures=true");
            }
            finally
            {
                // The culture is restored even if the run throws, so later tests on this thread
                // keep the old culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            // The saved features go to a separate scratch_Elutator folder, one *.Elutator folder
            // per spectrum file.
            string[] saved = Directory.GetDirectories(folder + "/scratch_Elutator", "*.Elutator");
            Assert.Equal(2, saved.Length);
            string[][] rows = saved.SelectMany(d => File.ReadLines(Path.Combine(d, "FeaturesE.csv")).Skip(1)).Select(l => l.Split('\t')).ToArray();
            var source = SampleRun.SourcePsms(folder);
            // FeaturesE.csv holds one row per first-search PSM, after its header line.
            Assert.Equal(source.Values.Count(r => r["SearchDepth"] == "1"), rows.Length);
            // The fourth column must have no comma, so the number was written in the invariant
            // form.
            Assert.All(rows, r => Assert.DoesNotContain(",", r[3]));
            // FeaturesMixedE.csv holds the second-search PSMs; the header line of each file is
            // subtracted.
            Assert.Equal(source.Values.Count(r => r["SearchDepth"] == "2"),
                saved.Sum(d => File.ReadLines(Path.Combine(d, "FeaturesMixedE.csv")).Count() - 1));
        }

        [Fact]
        public void ReadsOnlyTheSelectedScans()
        {
            string folder = SampleRun.CopyOfSampleData();
            string log;
            Host host = SampleRun.Run(folder, out log, "FirstScan=1", "LastScan=150", "HighConfThreshold=0.05");

            // PSMs after scan 150 are not read: they stay at None and their AmandaScore becomes
            // 0.0, not the input value.
            Assert.All(host.Psms.Where(p => p.FirstScan > 150), p =>
            {
                Assert.Equal(MatchConfidence.None, p.MatchConfidence);
                Assert.Equal(0.0, (double)p.AdditionalValues.GetValue("AmandaScore"));
            });
            Assert.Contains(host.Psms, p => p.FirstScan <= 150 && p.MatchConfidence == MatchConfidence.High);
        }

        [Fact]
        public void RefusesWithoutWhatValidationNeeds()
        {
            // No SearchSpace column: no upstream search values.
            string noSearchSpace = SampleRun.CopyOfSampleData(lines => lines.Select(l => string.Join("\t", l.Split('\t').Where((c, i) => i != 11))));
            // No decoy table, and too few targets for the threshold.
            string noDecoys = SampleRun.CopyOfSampleData(lines => lines.Where(l => l.Split('\t')[3] != "1"));
            string folder = SampleRun.CopyOfSampleData();
            // Each case gives the input folder, the extra parameters and the log text the refusal
            // must produce.
            var cases = new[]
            {
                Tuple.Create(noSearchSpace, new string[0], "Elutator. Validation canceled"),
                Tuple.Create(noDecoys, new string[0], "No decoy matches found, validation is not possible"),
                Tuple.Create(folder, new[] { "HighConfThreshold=0.001" }, "Too few target matches found, validation is not possible"),
            };
            foreach (var refused in cases)
            {
                var source = SampleRun.SourcePsms(refused.Item1);
                string log;
                Host host = SampleRun.Run(refused.Item1, out log, refused.Item2);

                Assert.Contains(refused.Item3, log);
                // A refused run changes no PSM: confidences stay None and every AmandaScore keeps
                // its input value.
                Assert.All(host.Psms, p =>
                {
                    Assert.Equal(MatchConfidence.None, p.MatchConfidence);
                    Assert.Equal((object)SampleRun.Number(source[p.PeptideID]["AmandaScore"]), p.AdditionalValues.GetValue("AmandaScore"));
                });
                // No validation folder may be left under scratch.
                Assert.Empty(Directory.GetDirectories(Path.Combine(refused.Item1, "scratch")));
            }
        }

        [Fact]
        public void PeptideGroupsTakeTheBestConfidenceOfTheirPsms()
        {
            string log;
            Host host = SampleRun.Run(SampleRun.CopyOfSampleData(), out log);

            foreach (ReportPeptideGroup group in host.PeptideGroups)
            {
                // The PSMs of a group are those with the same decoy kind, the same sequence and
                // the same modification string.
                var psms = host.Psms.Where(p => (p is DecoyPeptideSpectrumMatch) == (group is DecoyPeptideGroup)
                    && p.Sequence == group.Sequence && p.Modifications == group.Modifications);
                // Max follows the enum order None < Low < Medium < High, so a group with one High
                // PSM is High.
                Assert.Equal(psms.Max(p => p.MatchConfidence), group.AdditionalValues.GetValue("Confidence"));
            }
            Assert.Contains(host.PeptideGroups, g => MatchConfidence.High.Equals(g.AdditionalValues.GetValue("Confidence")));
            // Decoy groups get a confidence as well.
            Assert.Contains(host.PeptideGroups, g => g is DecoyPeptideGroup && g.AdditionalValues.GetValue("Confidence") != null);
        }
    }
}
