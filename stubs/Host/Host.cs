// Stand-in for the host program (not available here): loads an input folder into the result
// store as the search node would have left it, builds the workflow and hands the services to
// the nodes it attaches.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Services.Interfaces;
using Thermo.Magellan.Utilities;
using Thermo.PD.EntityDataFramework;

namespace HostStandIn
{
    /// <summary>
    /// One workflow on an input folder: *.mgf spectrum files, psms.tsv and modifications.tsv.
    /// The scratch directory is the folder's "scratch".
    /// </summary>
    public class Host
    {
        public const int WorkflowID = 1;
        public const string PsmsDataType = "http://thermo.magellan.com/owl/DataTypes/Psms";

        // Values of psms.tsv the search node leaves in AdditionalValues, with their types.
        private static readonly Dictionary<string, Type> AdditionalColumns = new Dictionary<string, Type>
        {
            { "AmandaScore", typeof(double) }, { "SearchSpace", typeof(int) }, { "SearchDepth", typeof(int) },
            { "PrecursorIntensity", typeof(double) }, { "Precursormz", typeof(double) }, { "PrecursorMass", typeof(double) },
            { "PrecursorCharge", typeof(int) }, { "PeakIndex", typeof(int) },
        };

        public Host(string folder)
        {
            ServerConfiguration.WorkFlowScratchDirectory = Path.Combine(Path.GetFullPath(folder), "scratch");
            Directory.CreateDirectory(ServerConfiguration.WorkFlowScratchDirectory);

            Store = new EntityDataStore();
            ReadModifications(Path.Combine(folder, "modifications.tsv"));
            ReadPsms(Path.Combine(folder, "psms.tsv"));
            BuildPeptideGroups();

            Workflow = new Workflow();
            Workflow.InputFiles.AddRange(Directory.GetFiles(folder, "*.mgf").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new SpectrumFile(Path.GetFullPath(f))));
            Workflow.ProcessingNodes.Add(new WorkflowNode("Spectrum Selector", 0,
                new DoubleParameter { Name = "SignalToNoiseThreshold", Value = 1.5 },
                new IntegerParameter { Name = "FirstScan", Value = 0 },
                new IntegerParameter { Name = "LastScan", Value = 0 }));
            SearchNode = new WorkflowNode("Search", 1, new MassToleranceParameter
            {
                Name = "MS2Tolerance",
                IntendedPurpose = ParameterPurpose.PeptideIdentificationPurpose,
                Value = new MassTolerance(20, MassToleranceUnit.Ppm)
            });
            SearchNode.ProcessingNodeInfo.Scores.Add(new ProcessingNodeScore { Name = "AmandaScore", DataType = PsmsDataType, IsMainScore = true });
            Workflow.ProcessingNodes.Add(SearchNode);

            Services = new ProcessingServices(Workflow, Store);
            GlobalServices.Instance.Register<IDbConnectionManager>(new SqliteConnectionManager(Store));
        }

        public EntityDataStore Store { get; private set; }
        public ProcessingServices Services { get; private set; }
        public Workflow Workflow { get; private set; }
        /// <summary>The search node whose results the folder holds: the sender for the first node.</summary>
        public WorkflowNode SearchNode { get; private set; }

        public IEnumerable<PeptideSpectrumMatch> Psms
        {
            get { return Store.Items.OfType<PeptideSpectrumMatch>(); }
        }

        public IEnumerable<ReportPeptideGroup> PeptideGroups
        {
            get { return Store.Items.OfType<ReportPeptideGroup>(); }
        }

        /// <summary>Gives the node its services and number, as the host does before starting it.</summary>
        public T Attach<T>(T node, int processingNodeNumber)
            where T : ProcessingNode
        {
            node.ProcessingServices = Services;
            node.EntityDataService = Store;
            node.WorkflowID = WorkflowID;
            node.ProcessingNodeNumber = processingNodeNumber;
            node.ProcessingNodeInfo = new ProcessingNodeInfo { ProcessingNodeNumber = processingNodeNumber };
            var reportNode = node as ReportProcessingNode;
            if (reportNode != null)
                reportNode.EntityDataStorageHelperService = new EntityDataStorageHelperService();
            return node;
        }

        private static IEnumerable<Dictionary<string, string>> ReadTable(string path)
        {
            string[] lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
            string[] header = lines[0].Split('\t');
            return lines.Skip(1).Select(l =>
            {
                string[] cells = l.Split('\t');
                return Enumerable.Range(0, header.Length).ToDictionary(i => header[i], i => i < cells.Length ? cells[i] : "");
            }).ToList();
        }

        private static int Int(string text)
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static double Double(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private void ReadModifications(string path)
        {
            foreach (var row in ReadTable(path))
            {
                Store.Modifications.Add(new AminoAcidModificationDO
                {
                    ID = Int(row["ID"]),
                    DeltaMonoisotopicMass = Double(row["DeltaMass"]),
                    PositionType = (AminoAcidModificationPositionType)Enum.Parse(typeof(AminoAcidModificationPositionType), row["Position"]),
                    IsSubstitution = row["IsSubstitution"] == "1" || row["IsSubstitution"].Equals("true", StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        private void ReadPsms(string path)
        {
            foreach (var row in ReadTable(path))
            {
                PeptideSpectrumMatch psm = row["Decoy"] == "1" ? (PeptideSpectrumMatch)new DecoyPeptideSpectrumMatch() : new TargetPeptideSpectrumMatch();
                psm.PeptideID = Int(row["PeptideID"]);
                psm.SpectrumFileName = row["SpectrumFile"];
                psm.FirstScan = Int(row["FirstScan"]);
                psm.Sequence = row["Sequence"];
                psm.Modifications = row["Modifications"];
                psm.Charge = Int(row["Charge"]);
                psm.Mass = Double(row["MH"]);
                psm.MassOverCharge = Double(row["MZ"]);
                psm.MissedCleavages = row["MissedCleavages"].Length > 0 ? Int(row["MissedCleavages"]) : (int?)null;
                psm.Proteins.AddRange(row["Proteins"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                foreach (var column in AdditionalColumns.Where(c => row.ContainsKey(c.Key)))
                {
                    psm.AdditionalValues[column.Key] = column.Value == typeof(int) ? (object)Int(row[column.Key]) : Double(row[column.Key]);
                }
                Store.Items.Add(psm);
            }
        }

        // One group per sequence and modifications, targets and decoys apart.
        private void BuildPeptideGroups()
        {
            foreach (var psms in Psms.GroupBy(p => Tuple.Create(p is DecoyPeptideSpectrumMatch, p.Sequence, p.Modifications)).ToList())
            {
                ReportPeptideGroup group = psms.Key.Item1 ? (ReportPeptideGroup)new DecoyPeptideGroup() : new TargetPeptideGroup();
                group.Sequence = psms.Key.Item2;
                group.Modifications = psms.Key.Item3;
                group.Psms.AddRange(psms);
                Store.Items.Add(group);
            }
        }
    }

    /// <summary>
    /// The workflow's database: each connection is a new in-memory SQLite database holding
    /// PeptidesProteins(PeptideID, ProteinID) and ProteinAnnotations(ProteinID, Description) for
    /// the PSMs of the store.
    /// </summary>
    internal class SqliteConnectionManager : IDbConnectionManager
    {
        private readonly EntityDataStore store;

        public SqliteConnectionManager(EntityDataStore store)
        {
            this.store = store;
        }

        public IDbConnection OpenConnection(int workflowId)
        {
            var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE ProteinAnnotations (ProteinID INTEGER PRIMARY KEY, Description TEXT NOT NULL);"
                    + "CREATE TABLE PeptidesProteins (PeptideID INTEGER NOT NULL, ProteinID INTEGER NOT NULL)";
                command.ExecuteNonQuery();

                var proteinIds = new Dictionary<string, int>();
                command.CommandText = "INSERT INTO ProteinAnnotations (ProteinID, Description) VALUES (@id, @description)";
                foreach (string description in store.Items.OfType<PeptideSpectrumMatch>().SelectMany(p => p.Proteins).Distinct())
                {
                    proteinIds.Add(description, proteinIds.Count + 1);
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@id", proteinIds[description]);
                    command.Parameters.AddWithValue("@description", description);
                    command.ExecuteNonQuery();
                }

                command.CommandText = "INSERT INTO PeptidesProteins (PeptideID, ProteinID) VALUES (@peptide, @protein)";
                foreach (var psm in store.Items.OfType<PeptideSpectrumMatch>())
                {
                    foreach (string description in psm.Proteins)
                    {
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@peptide", psm.PeptideID);
                        command.Parameters.AddWithValue("@protein", proteinIds[description]);
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            return connection;
        }
    }
}
