// Stand-in for the host program's proteomics entities and services (the host is not available
// here). Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.Proteomics
{
    /// <summary>In rising order: a peptide group takes the Max of its PSMs.</summary>
    public enum MatchConfidence
    {
        None,
        Low,
        Medium,
        High
    }

    public enum AminoAcidModificationPositionType
    {
        Any,
        Any_N_Terminus,
        Any_C_Terminus,
        Protein_N_Terminus,
        Protein_C_Terminus
    }

    public enum IdentificationTarget
    {
        PSM
    }

    public enum SequenceOrigin
    {
        Unassigned
    }

    public class AminoAcidModificationDO
    {
        public int ID { get; set; }
        public double DeltaMonoisotopicMass { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
        public bool IsSubstitution { get; set; }
    }

    public class Modification
    {
        public int ModificationID { get; set; }
        public double DeltaMonoisotopicMass { get; set; }
        public bool IsSubstitution { get; set; }
    }

    public abstract class PeptideSpectrumMatch : DynamicEntity
    {
        public int PeptideID { get; internal set; }
        public string SpectrumFileName { get; internal set; }
        public int FirstScan { get; internal set; }
        public string Sequence { get; internal set; }
        /// <summary>';'-separated "position:ModificationID", position the 0-based residue index.</summary>
        public string Modifications { get; internal set; }
        public int Charge { get; internal set; }
        /// <summary>MH+ in Da.</summary>
        public double Mass { get; internal set; }
        public double MassOverCharge { get; internal set; }
        public int? MissedCleavages { get; internal set; }
        public MatchConfidence MatchConfidence { get; internal set; }
        /// <summary>The FASTA header lines of the proteins the peptide was found in.</summary>
        internal List<string> Proteins { get; } = new List<string>();
    }

    public class TargetPeptideSpectrumMatch : PeptideSpectrumMatch
    {
    }

    public class DecoyPeptideSpectrumMatch : PeptideSpectrumMatch
    {
    }

    public class MSnSpectrumInfo
    {
        public string SpectrumFileName { get; internal set; }
        public int FirstScan { get; internal set; }
    }

    /// <summary>A PSM with its modifications resolved.</summary>
    public class PsmData
    {
        public PeptideSpectrumMatch Psm { get; internal set; }
        public ICollection<Tuple<int, Modification>> Modifications { get; internal set; }

        public string GetSubstituedSequence()
        {
            return Psm.Sequence;
        }
    }

    public class ProteomicsFileReader
    {
        private readonly EntityDataStore store;

        public ProteomicsFileReader(EntityDataStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// One item per spectrum (file and first scan): its target and its decoy PSMs.
        /// </summary>
        public IEnumerable<Tuple<MSnSpectrumInfo, PsmData[], PsmData[]>> ReadSpectraWithTargetAndDecoyPeptides(
            int[] processingNodeNumbers, int[] spectrumIds, IdentificationTarget target, SequenceOrigin origin,
            EntityDataFilterSet targetFilter, EntityDataFilterSet decoyFilter)
        {
            return store.Items.OfType<PeptideSpectrumMatch>()
                .GroupBy(p => Tuple.Create(p.SpectrumFileName, p.FirstScan))
                .OrderBy(g => g.Key.Item1, StringComparer.Ordinal).ThenBy(g => g.Key.Item2)
                .Select(g => Tuple.Create(
                    new MSnSpectrumInfo { SpectrumFileName = g.Key.Item1, FirstScan = g.Key.Item2 },
                    g.OfType<TargetPeptideSpectrumMatch>().Select(ToPsmData).ToArray(),
                    g.OfType<DecoyPeptideSpectrumMatch>().Select(ToPsmData).ToArray()))
                .ToList();
        }

        private PsmData ToPsmData(PeptideSpectrumMatch psm)
        {
            var modifications = new List<Tuple<int, Modification>>();
            foreach (string site in psm.Modifications.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = site.Split(':');
                AminoAcidModificationDO modification = store.Modifications.First(m => m.ID == int.Parse(parts[1], CultureInfo.InvariantCulture));
                modifications.Add(Tuple.Create(int.Parse(parts[0], CultureInfo.InvariantCulture), new Modification
                {
                    ModificationID = modification.ID,
                    DeltaMonoisotopicMass = modification.DeltaMonoisotopicMass,
                    IsSubstitution = modification.IsSubstitution
                }));
            }
            return new PsmData { Psm = psm, Modifications = modifications };
        }
    }

    public class AminoAcidModificationService
    {
        private readonly EntityDataStore store;

        internal AminoAcidModificationService(EntityDataStore store)
        {
            this.store = store;
        }

        public AminoAcidModificationDO[] GetAllModifications()
        {
            return store.Modifications.ToArray();
        }
    }

    public class PeptideSpectrumMatchService
    {
        /// <summary>The column of a search node's score: the score's values are stored under its name.</summary>
        public PropertyAccessor<TargetPeptideSpectrumMatch> GetTargetPsmScoreProperty(ProcessingNodeInfo nodeInfo, ProcessingNodeScore score)
        {
            return new PropertyAccessor<TargetPeptideSpectrumMatch> { Name = score.Name };
        }

        public PropertyAccessor<DecoyPeptideSpectrumMatch> GetDecoyPsmScoreProperty(ProcessingNodeInfo nodeInfo, ProcessingNodeScore score)
        {
            return new PropertyAccessor<DecoyPeptideSpectrumMatch> { Name = score.Name };
        }
    }

    public class PeptideValidationService
    {
        private readonly EntityDataStore store;

        internal PeptideValidationService(EntityDataStore store)
        {
            this.store = store;
        }

        /// <summary>Sets the confidence of the target PSMs whose PeptideID is a key of confidences.</summary>
        public void UpdateTargetPsmConfidences(int workflowId, IDictionary<int, MatchConfidence> confidences)
        {
            Update<TargetPeptideSpectrumMatch>(confidences);
        }

        public void UpdateDecoyPsmConfidences(int workflowId, IDictionary<int, MatchConfidence> confidences)
        {
            Update<DecoyPeptideSpectrumMatch>(confidences);
        }

        private void Update<T>(IDictionary<int, MatchConfidence> confidences)
            where T : PeptideSpectrumMatch
        {
            foreach (T psm in store.Items.OfType<T>())
            {
                MatchConfidence confidence;
                if (confidences.TryGetValue(psm.PeptideID, out confidence))
                    psm.MatchConfidence = confidence;
            }
        }
    }
}
