/*
 * Validates peptide-spectrum matches from an upstream search node and writes new scores and
 * confidences back to the result store. When the parent node finishes, spectra with their target
 * and decoy candidates are read and grouped by spectrum file. Each file's raw spectra are streamed
 * through a noise filter, and every spectrum with candidates gets a parallel task that extracts
 * features for the first and second search. After per-file checks on target and decoy counts,
 * features are validated either per file or pooled into one combined validation that is finished
 * after the last file. Scores, confidence levels and, when a retention time model file exists,
 * predicted and delta retention times are then stored on target and decoy PSMs.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ComponentModel;

using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Services.Interfaces;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.Exceptions;
using Thermo.Magellan.Proteomics;

using Thermo.PD.EntityDataFramework;

using CYDARIO.Elutator.RT;
using CYDARIO.Elutator.Utils;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using log4net;
using Thermo.Magellan.BL.Data.ExtensionMethods;
using System.Threading.Tasks;

#endregion

namespace CYDARIO.Elutator
{
    /// <summary>
    /// Top-Level class for the Elutator processing node
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.OrderingRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Not needed")]
    [ProcessingNode("97E714E2-1DBB-4BC3-87BD-1C2C6ED96310",  // node id, from Guid.NewGuid() PowerShell
        Category="PSM Validation",                                     // node category name
        DisplayName= "Elutator",              // user visible node name
        MainVersion= 2, MinorVersion= 3,                                  // node version
        Description= "Validates PSMs with Elutator.",    // node description
        Visible= true)]                                          // node is visible in GUI or hidden
    [ProcessingNodeAppearance(ImageSmallSource = "IMP_Elutator16.png", /* see Resources*/
                              ImageLargeSource = "IMP_Elutator32.png")]
    [LegalInformation(LegalNotice = "(C) Jane Doe, John Roe\r\n  Sample Lab\r\n  Sample College")]
 
    [ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    [ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Proteins")]

    [ConnectionPointDataContract("OutgoingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/Validated" })]

    public class ElutatorNode : ProcessingNode, ISSRCalcLogger
    {
        // Logger for debug output; it also receives retention time model messages through the
        // ISSRCalcLogger methods and the failures of extraction tasks.
        private static readonly ILog s_log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "We need this for inner parameter declarations")]
        internal class SpecSequentialReader
        {
            /// <summary>
            /// Callback invoked synchronously once per distinct first scan number, in the order the
            /// reader yields spectra.
            /// </summary>
            public delegate void SpecSubscriber(MassSpectrum spec);

            /// <summary>
            /// Stays null when the constructor got no reader; RunSubscriber then returns without
            /// calling the subscriber.
            /// </summary>
            private ISpectrumFileReader spectrumFileReader;

            /// <summary>
            /// Inclusive scan range; it is applied only when LastScan is non-zero, so the default 0
            /// reads the whole file whatever FirstScan holds.
            /// </summary>
            public int FirstScan { get; set; }
            public int LastScan { get; set; }

            /// <summary>
            /// Receives the first scan number of every spectrum read, including repeats that the
            /// subscriber does not see.
            /// </summary>
            public List<int> ScanNumbersInFile = new List<int>();

            public SpecSequentialReader(ISpectrumFileReader _spectrumFileReader, string fileName)
            {
                if (_spectrumFileReader != null)
                {
                    _spectrumFileReader.Open(fileName);
                    spectrumFileReader = _spectrumFileReader;
                }
            }

            public void RunSubscriber(SpecSubscriber aSpecSubscriber)
            {
                if (spectrumFileReader == null) { return; }
                // Tracks scan numbers already passed on; a later spectrum with a first scan number
                // seen before is recorded in ScanNumbersInFile but not handed to the subscriber.
                var set = new SortedSet<int>();
                var filter = new SpectrumFilter();
                // Example: FirstScan 1000 and LastScan 5000 restrict reading to scans 1000 to
                // 5000; LastScan 0 leaves the range filter unset.
                if (LastScan != 0) { filter.SetScanRangeFilter(EqualityConditionOperator.Equal, new Range<int>[] { new Range<int>(FirstScan, LastScan) }); }
                // MS1 scans are excluded and only positive-polarity spectra pass, so the
                // subscriber only sees higher-order spectra.
                filter.SetMSOrderFilter(EqualityConditionOperator.NotEqual, new List<MSOrderType> { MSOrderType.MS1 });
                filter.SetPolarityFilter(EqualityConditionOperator.Equal, new List<PolarityType> { PolarityType.Positive });
                IEnumerable<MassSpectrum> specEnum = spectrumFileReader.ReadFilteredSpectra(filter);
                foreach (MassSpectrum spec in specEnum)
                {
                    ScanNumbersInFile.Add(spec.Header.ScanNumbers.First());
                    if (!set.Contains(spec.Header.ScanNumbers.First()))
                    {
                        set.Add(spec.Header.ScanNumbers.First());
                        aSpecSubscriber(spec);
                    }
                }
            }
        }

        // One extractor serves every file of the run: its lookup tables, modifications and
        // target/decoy labels are set before the file loop, its feature files are written per
        // file, and End is called after each file.
        private FeatureExtractor Extractor = new FeatureExtractor();

        // Fetched lazily in OnParentNodeFinished; ValidatePeptides reads the Spectrum Selector
        // parameters and the MS2 tolerance through it.
        private IWorkflow m_currentWorkflow;
        // Loaded on the first FinalizeValidationResults call and reused by later per-file calls,
        // which only filter them by file name.
        private IEnumerable<TargetPeptideSpectrumMatch> allTargets;
        private IEnumerable<DecoyPeptideSpectrumMatch> allDecoys;
        // Holds UseSSRCalcModel.Value after the model file check; it also decides whether
        // hydrophobicities are calculated and whether SSRCalcEndTime or -1 is passed to
        // validation.
        private bool bUseSSRCalcModel;

        #region Input Parameters

        /// <summary>
        /// Decoy database generation
        /// </summary>
        [BooleanParameter(Category = "1.FDR Calculation Settings",
                          DisplayName = "Generate Decoy Database",
                          Description = "Shall a reverse database be generated by PD",
                          ValueRequired = true, DefaultValue = "true",
                          Position = 100, IsHidden = false,
                          IsAdvanced = false,
                          IntendedPurpose = ParameterPurpose.PeptideValidationPurpose,
                          PurposeDetails = "PeptideValidationPurpose/PerformDecoySearch")]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public BooleanParameter DecoyDatabaseGeneration;

        // Only used when decoy generation is off: ReadProteinAssertions treats descriptions
        // starting with ">" followed by this value as decoys, for example ">REV" with the default.
        [StringParameter(Category = "1.FDR Calculation Settings",
                        DisplayName = "   Decoy Identifier",
                        Description = "Identifier for decoy proteins",
                        ValueRequired = true,
                        DefaultValue = "REV",
                        Position = 200,
                        IsHidden = false,
                        IsAdvanced = false
                        )]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public StringParameter DecoyIdentifier;

        // Only the exact value "peptides" switches validation to peptide-level FDR; any other
        // selection, including the default, gives PSM-level control.
        [StringSelectionParameter(Category = "1.FDR Calculation Settings",
                            DisplayName = "Apply FDR to",
                            Description = "Target-decoy FDR control for PSMs or peptides"
                        , SelectionValues = new string[] { "peptides", "PSMs" }
                            , DefaultValue = "PSMs"
                        , ValueRequired = true
                        , IsHidden = false
                        , Position = 300
                        , IsAdvanced = false
                            )]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public SimpleSelectionParameter<string> LevelFDR;
        

        // Besides its role in validation this value gates each search: it needs at least
        // 1/(value+1e-10) targets and a decoy-to-target ratio of at least this value, so 0.01
        // requires 100 targets and, with 1000 targets, 10 decoys.
        [DoubleParameter(Category = "1.FDR Calculation Settings",
                         DisplayName = "High Confidence FDR Threshold",
                         Description = "Threshold level for high confidence FDR calculation",
                         ValueRequired = true,
                         DefaultValue = "0.01",
                         Position = 400,
                         IsHidden = false,
                         IsAdvanced = false,
                         IntendedPurpose = ParameterPurpose.PeptideValidationPurpose,
                         PurposeDetails = "PeptideValidationPurpose/HighConfidenceTarget")]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public DoubleParameter HighConfThreshold;


        // Passed unchanged to per-file validation and to the combined validation setup, together
        // with the high confidence threshold.
        [DoubleParameter(Category = "1.FDR Calculation Settings",
                         DisplayName = "Middle Confidence FDR Threshold",
                         Description = "Threshold level for middle confidence FDR calculation",
                         ValueRequired = true,
                         DefaultValue = "0.05",
                         Position = 500,
                         IsHidden = false,
                         IsAdvanced = false,
                         IntendedPurpose = ParameterPurpose.PeptideValidationPurpose,
                         PurposeDetails = "PeptideValidationPurpose/MiddleConfidenceTarget")]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public DoubleParameter MiddleConfThreshold;

        
        // True gives each file its own FeatureProcessor and writes its results right after that
        // file; false feeds all files into one combined validation whose results are written once
        // after the loop.
        [BooleanParameter(Category = "2.Validation of multiple spectrum files",
                        DisplayName = "  Perform individual validation per spectrum file",
                        Description = "When true, cross-validation performed separately for each spectrum file specified", 
                        ValueRequired = true,
                        DefaultValue = "true",
                        Position = 1000,
                        IsHidden = false,
                        IsAdvanced = false,
                        IntendedPurpose = ParameterPurpose.PeptideValidationPurpose)]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public BooleanParameter ValidationPerFile;


        /// <summary>
        /// Whether sequence-specific retention time prediction is used
        /// </summary>
        [BooleanParameter(Category = "3.Retention time prediction",
                         DisplayName = "Use Retention Time Prediction",
                         Description = "Whether sequence-specific retention time prediction is used for PSMs validation",
                         ValueRequired = true, DefaultValue = "true",
                         Position = 700, IsHidden = false,
                         IsAdvanced = false,
                         IntendedPurpose = ParameterPurpose.PeptideValidationPurpose)]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public BooleanParameter UseSSRCalcModel;

       
        // Checked with File.Exists before use; a missing or empty path disables retention time
        // prediction for the run instead of failing it.
        [StringParameter(Category = "3.Retention time prediction",
                         DisplayName = "  Model File",
                         Description = "File containing optimized parameters for model",
                         EditorGuid = "5E6A38E0-2FE2-4315-8C4D-C57F2BBA36BA", ValueRequired = false, DefaultValue = "",
                         Position = 800, IsHidden = false,
                         IsAdvanced = false,
                         IntendedPurpose = ParameterPurpose.PeptideValidationPurpose)]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public StringParameter SSRCalcParamFile;


        // Handed to validation only while the model is in use; otherwise -1 is passed in its
        // place.
        [DoubleParameter(Category = "3.Retention time prediction", DisplayName = "  Linear Gradient End Time",
                         Description = "Retention time prediction will NOT be used after the specified time", ValueRequired = false, DefaultValue = "60",
                         Position = 900, IsHidden = false, IsAdvanced = false, IntendedPurpose = ParameterPurpose.PeptideValidationPurpose)]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public DoubleParameter SSRCalcEndTime;

        

        // When true, the scratch directory gets the suffix "_Elutator", is created if absent, and
        // each file's first- and second-search features are written there as tab-separated lines.
        [BooleanParameter(Category = "4.Debugging and testing", DisplayName = "Save preliminary features to file",
                          Description = "Save preliminary calculated features to temporary file in the Scratch directory", ValueRequired = true, DefaultValue = "false",
                          Position = 600, IsHidden = false,
                          IsAdvanced = true,
                          IntendedPurpose = ParameterPurpose.PeptideValidationPurpose)]
        [SuppressMessage("Microsoft.Style", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Reviewed. Suppression is OK here.")]
        public BooleanParameter SavePreFeatures;

#endregion

        // Handler with an empty body; invoking it has no effect.
        public void OnAllPeptidesAssignmentsSent(object sender, EventArgs eventArgs)
        {
        }

        #region Methods

        /// <summary>
        /// When parent node finished, the results are sent to this method.
        /// </summary>
        /// <param name="sender">
        /// The generic object sender.
        /// </param>
        /// <param name="eventArgs">
        /// A <see cref="ResultsArguments" /> that contains the event data.
        /// </param>
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            // The workflow is fetched once and kept for later runs of this node instance.
            if (m_currentWorkflow == null)
            {
                m_currentWorkflow = ProcessingServices.CurrentWorkflow.GetWorkflow();
            }

            string logMessage = "Starting Elutator";
            // The version is read from CYDARIO.Elutator.dll by relative path; if that fails, the
            // exception is swallowed and the message goes out without a version.
            try
            {
                var assemblyName = System.Reflection.AssemblyName.GetAssemblyName("CYDARIO.Elutator.dll");
                var version = assemblyName.Version;
                logMessage += " version " + version;
            }
            catch (Exception)
            {
            }
            this.SendAndLogMessage(logMessage, true);

            // Validation runs to completion before the finished event is fired, so downstream
            // nodes see the updated scores and confidences.
            ValidateIdentifiedPeptides(sender);
            // Announces PSM results only, matching the outgoing connection point contract.
            this.FireProcessingFinishedEvent(new SingleResultsArguments(new[] { "http://thermo.magellan.com/owl/DataTypes/Psms" }, this));
        }


        // Decides whether a file can be validated and drops the second search when it cannot.
        // TargetDecoy 1 counts as a target and -1 as a decoy; 0 counts as neither. A failed
        // first-search check returns false so the caller skips the file; a failed second-search
        // check only clears featuresSecondSearch, which the caller then uses empty.
        private bool CheckValidationPossibility(string fileName, List<FeaturesForPSM> featuresFirstSearch, List<FeaturesForPSM> featuresSecondSearch)
        {
            bool getPercolatorScoreSecondSearch;
            SendAndLogMessage("Validating PSMs of the first search with {0} target and {1} decoy matches for file {2}"
                    , featuresFirstSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0)
                    , featuresFirstSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0)
                    , fileName
                    );
 
            if (featuresFirstSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0) == 0)
            {
                SendAndLogMessage("No target matches found, validation is not possible", true);
                return false;
            }

            if (featuresFirstSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0) == 0)
            {
                SendAndLogMessage("No decoy matches found, validation is not possible", true);
                return false;
            }
 
            // The 1e-10 keeps the division finite when the threshold is 0. Example with 0.05:
            // 1/0.0500000001 is just under 20, so 20 targets pass and 19 do not.
            if (featuresFirstSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0) < 1.0 / (HighConfThreshold.Value + 1e-10))
            {
                SendAndLogMessage("Too few target matches found, validation is not possible", true);
                return false;
            }

            // The earlier checks guarantee a non-zero target count, so this ratio is defined;
            // example: 3 decoys over 400 targets is 0.0075, below 0.01, so the file is skipped.
            if ((double)featuresFirstSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0) / featuresFirstSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0)
                < HighConfThreshold.Value)
            {
                SendAndLogMessage("Too few decoy matches found, validation is not possible", true);
                return false;
            }

            // Starts true so the second-search checks run in turn; once one sets it false, the
            // later checks are skipped.
            getPercolatorScoreSecondSearch = true;
            if(featuresSecondSearch.Count > 0)
            {
                SendAndLogMessage("Validating PSMs of the second search with {0} target and {1} decoy matches for file {2}"
                         , featuresSecondSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0)
                         , featuresSecondSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0)
                         , fileName
                         );

                if(getPercolatorScoreSecondSearch &&
                  featuresSecondSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0) == 0)
                {
                    SendAndLogMessage("No target matches found, validation for the second search disabled", true);
                    getPercolatorScoreSecondSearch = false;
                }
                if (getPercolatorScoreSecondSearch &&
                    featuresSecondSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0) == 0)
                {
                    SendAndLogMessage("No decoy matches found, validation for the second search disabled", true);
                    getPercolatorScoreSecondSearch = false;
                }
                if (getPercolatorScoreSecondSearch &&
                   featuresSecondSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0) < 1.0 / (HighConfThreshold.Value + 1e-10))
                {
                    SendAndLogMessage("Too few target matches found, validation for the second search disabled", true);
                    getPercolatorScoreSecondSearch = false;
                }
                if (getPercolatorScoreSecondSearch &&
                    (double)featuresSecondSearch.Sum(ft => -1 == ft.TargetDecoy ? 1 : 0) / featuresSecondSearch.Sum(ft => 1 == ft.TargetDecoy ? 1 : 0)
                               < HighConfThreshold.Value)
                {
                    SendAndLogMessage("Too few decoy matches found, validation for the second search disabled", true);
                    getPercolatorScoreSecondSearch = false;
                }
            }
            // Clearing changes the caller's list, so a rejected second search reaches validation
            // and scoring as an empty list; an already empty list also passes through here.
            if (!getPercolatorScoreSecondSearch)
            { featuresSecondSearch.Clear();}
            // True here means the first search passed all four checks, whatever happened to the
            // second search.
            return true;
        }

        /// <summary>
        /// Start peptide validation.
        /// </summary>
        private void ValidateIdentifiedPeptides(IProcessingNode searchNode)
        {
            // Only the search node's info is used: its number selects which PSMs are read, and its
            // main score property receives the new scores at the end.
            ProcessingNodeInfo searchNodeInfo = searchNode.ProcessingNodeInfo;

            SendAndLogMessage("Starting peptide validation", true);

            // start validation
            DateTime start = DateTime.Now;
            // Only OutOfMemoryException is caught here; any other exception from validation
            // propagates to OnParentNodeFinished, and the finished event is then not fired.
            bool bSuccess = true;
            try
            {
                ValidatePeptides(searchNodeInfo, DecoyDatabaseGeneration.Value);
            }
            catch (OutOfMemoryException)
            {
                bSuccess = false;
            }

            // calculate run-time
            if (bSuccess)
            {
                // Splits elapsed time into whole minutes and remaining seconds; example: 125.4
                // seconds gives min 2 and secs 5.4.
                double secs = (DateTime.Now - start).TotalSeconds;
                int min = (int)Math.Truncate(secs / 60.0);
                secs -= min * 60;

                SendAndLogMessage("Peptide validation finished in {0} min {1} sec", min, secs);
            }
            else
            {
                SendAndLogMessage("Peptide validation not possible due to not enough memory available", true);
            }
        }

        /// <summary>
        /// Validate peptides given in the searchNode.
        /// </summary>
        /// <param name="searchNodeInfo">Info object about the searchnode essentially describing the settings</param>
        /// <param name="bGenerateDecoy">If false, decoy hits will be ignored.</param>
        private void ValidatePeptides(ProcessingNodeInfo searchNodeInfo, bool bGenerateDecoy)
        {
            // Directly access to the signal filter
            double minSignalToNoise = ((DoubleParameter)m_currentWorkflow.ProcessingNodes.Where(n => n.DisplayName == "Spectrum Selector").First().Parameters["SignalToNoiseThreshold"]).Value;
            // The scan range comes from the node displayed as "Spectrum Selector"; First throws if
            // no node has that display name, and both values go to every file's reader.
            int firstScan = ((IntegerParameter)m_currentWorkflow.ProcessingNodes.Where(n => n.DisplayName == "Spectrum Selector").First().Parameters["FirstScan"]).Value;
            int lastScan = ((IntegerParameter)m_currentWorkflow.ProcessingNodes.Where(n => n.DisplayName == "Spectrum Selector").First().Parameters["LastScan"]).Value;

            // One filter instance is reused for every spectrum of every file; it runs on the
            // reading thread before a spectrum is handed to an extraction task.
            var filter = new NoisePeakFilter();
            filter.SignalToNoiseThreshold = minSignalToNoise;

            // The run stops here unless at least one target PSM carries a "SearchSpace" additional
            // value.
            if (!(EntityDataService.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>(null).Where(x => x.AdditionalValues.GetValue("SearchSpace") != null).Any()))
            {
                SendAndLogMessage("MS Amanda node is required to use Elutator. Validation canceled", true);
                return;
            }            

            // Without SavePreFeatures the workflow scratch directory is used as is; the chosen
            // directory is also handed to the validation steps.
            var scratchDir = ServerConfiguration.WorkFlowScratchDirectory;
            if (SavePreFeatures.Value)
            {
                scratchDir = scratchDir + "_Elutator";
                if (!Directory.Exists(scratchDir))
                {
                    Directory.CreateDirectory(scratchDir);
                }
            }

            // Each tuple holds one spectrum's info with its target and decoy PSM data, limited to
            // the given search node's PSMs.
            IEnumerable<Tuple<MSnSpectrumInfo, PsmData[], PsmData[]>> allSpectra =
                new ProteomicsFileReader(EntityDataService)
                    .ReadSpectraWithTargetAndDecoyPeptides(
                        new [] { searchNodeInfo.ProcessingNodeNumber },
                        (int[])null,
                        IdentificationTarget.PSM,
                        SequenceOrigin.Unassigned,
                        null,
                        null
                    );

            // The extractor builds its lookup tables from the spectra before the same sequence is
            // grouped by file below.
            Extractor.FillDictionaries(allSpectra);

            // One more than the largest precursor peak index, passed to every extraction task; Max
            // throws InvalidOperationException when the dictionary is empty.
            int SSIntensityRankMultiplier = Extractor.allPrecursorPeakIndex.Values.Max() + 1;

            // All known amino acid modifications, stored on the shared extractor before any task
            // starts.
            AminoAcidModificationDO[] modifs = ProcessingServices.AminoAcidModificationService.GetAllModifications();
            Extractor.AllModifs = modifs;
            // Read Fragment Tolerance
            
            MassTolerance ms2Tol = new MassTolerance(20.0);
            // 20.0 with the constructor's default unit applies unless an identification-purpose
            // parameter named MS2Tolerance exists; the first such parameter wins and the loop
            // stops.
            foreach (var l in m_currentWorkflow.GetAllProcessingNodeParametersForPurpose(ParameterPurpose.PeptideIdentificationPurpose).Where(l => l.Name == "MS2Tolerance"))
            {
                ms2Tol = new MassTolerance(((MassToleranceParameter)l).Value.Tolerance, ((MassToleranceParameter)l).Value.Unit);
                break;
            }
            
            // Without generated decoys, target or decoy status per peptide ID comes from protein
            // descriptions through ReadProteinAssertions; with generated decoys the extractor
            // receives null instead of a map.
            if (!bGenerateDecoy)
            {
                var psmTargetOrDecoy = ReadProteinAssertions(WorkflowID, DecoyIdentifier.Value);
                Extractor.psmTargetOrDecoy = psmTargetOrDecoy;
            }
            else
            {
                Extractor.psmTargetOrDecoy = null; // all are target hits
            }

            // ToList materializes the groups so they can be indexed; a group's position sets the
            // file's scan number offset.
            var spSourcesGrouped = allSpectra
                .GroupBy(p => p.Item1.SpectrumFileName)
                .ToList();

            // A missing model file turns RT prediction off for this run only.
            // UseSSRCalcModel.Value itself stays true; FinalizeValidationResults reads this flag.
            bUseSSRCalcModel = UseSSRCalcModel.Value;
            if (bUseSSRCalcModel && !File.Exists(SSRCalcParamFile.Value))
            {
                var lMsg = string.Format("Retention time model file <{0}> not found. Retention time model file <{0}> not found; validation by retention time disabled", SSRCalcParamFile.Value);
                SendAndLogMessage(lMsg, true);
                bUseSSRCalcModel = false;
            }

            // In combined mode fp is created once, and the scvr it returns collects every file's
            // features until FinalizeCombinedValidation consumes it after the loop; in per-file
            // mode both stay null.
            var fp = ValidationPerFile.Value ?
                        null :  // per-file processor unused: there's a separate processor instance for each file
                        new FeatureProcessor();

            var scvr = ValidationPerFile.Value ?
                        null :
                        fp.InitMultiFilesCombinedValidation(scratchDir, HighConfThreshold.Value, MiddleConfThreshold.Value);

            bool bFDRonPeptideLevel = (LevelFDR.Value == "peptides");

            // Each file's tasks get the offset iFile times this factor. Example: 3 files give
            // 1073741823 / 4 = 268435455, so offsets 0, 268435455 and 536870910; the largest
            // offset always stays below int.MaxValue / 2.
            var ScanNr_BaseFactor = (int.MaxValue / 2) / (spSourcesGrouped.Count() + 1);

            var sslEndTime = (bUseSSRCalcModel) ? SSRCalcEndTime.Value : -1;

            // Full paths of the workflow input files, matched below by file name against each
            // group's key.
            ReadOnlyCollection<SpectrumFile> workflowSpectrumFiles = ProcessingServices.CurrentWorkflow.GetWorkflow().GetWorkflowInputFiles();

            // for each file
            for (int iFile = 0; iFile < spSourcesGrouped.Count(); ++iFile)
            {
                var fileData = spSourcesGrouped[iFile];
                string fileName = fileData.Key;
                var featuresFirstSearch = new List<FeaturesForPSM>();
                var featuresSecondSearch = new List<FeaturesForPSM>();
                using (var sfr = ProcessingServices.SpectrumFileReaderFactory.CreateSpectrumFileReader(fileName))
                {
                    // Holds one task per spectrum that has candidates; capacity is the number of
                    // spectra in the file group.
                    var tasks = new List<Task<List<List<FeaturesForPSM>>>>(fileData.Count());
                    // Maps each first scan number to all candidate tuples of that scan, so a raw
                    // spectrum finds its candidates with one lookup.
                    var peptidesByFirstScan = fileData
                                                .GroupBy(p => p.Item1.FirstScan)
                                                .ToDictionary(g => g.Key, g => g.ToList())
                                                .OrderBy(p => p.Key)
                                                .ToDictionary(p => p.Key, p => p.Value);

                    // Group keys are bare file names while the reader needs the full path, so the
                    // input file whose name part equals the key is used; First throws if none
                    // matches.
                    string matchingFile = workflowSpectrumFiles.Where(x => Path.GetFileName(x.ToString()).Equals(fileName)).First().ToString();

                    // no input spectra found in workflow output for currently selected file
                    if (StringHelper.IsNullOrEmpty(matchingFile))
                        break;
                    var spectRead = new SpecSequentialReader(sfr, matchingFile)
                    {
                        FirstScan = firstScan,
                        LastScan = lastScan
                    };
                    int nExceptions = 0;
                    
                    // The subscriber runs synchronously during reading; only feature extraction
                    // moves to tasks, so reading, noise filtering and task start follow the
                    // reader's order.
                    spectRead.RunSubscriber(spec =>
                    {
                        try
                        {
                            var scanNr = spec.Header.ScanNumbers.First();

                            // Filtering happens before the task starts, so the task sees the
                            // spectrum with peaks below the signal-to-noise threshold already
                            // removed.
                            filter.Filter(spec);

                            var matchingPeptides = peptidesByFirstScan.Where(x => x.Key == scanNr);
                            List<Tuple<MSnSpectrumInfo, PsmData[], PsmData[]>> peps;
                            // peps stays null when the scan has no candidates, but then the check
                            // below sees no match and no task is started.
                            peptidesByFirstScan.TryGetValue(scanNr, out peps);
                            if (matchingPeptides.OrEmptyIfNull().Count() > 0)
                            {
                                // Each task gets the file's scan number offset and returns a list
                                // whose first element holds first-search features and an optional
                                // second element second-search features.
                                var t = Task<List<List<FeaturesForPSM>>>.Factory.StartNew(() =>
                                Extractor.ExtractFeaturesForSingleSpectrum(peps, bGenerateDecoy, spec, ms2Tol, iFile * ScanNr_BaseFactor, SSIntensityRankMultiplier));
                                tasks.Add(t);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the first failure is reported in detail; later ones are only
                            // counted and summarized after reading.
                            if (nExceptions == 0)
                            {
                                SendAndLogMessage("Failure during feature calculations", true);
                                SendAndLogMessage(ex.Message, true);
                                SendAndLogMessage(ex.Source, true);
                                SendAndLogMessage(ex.StackTrace, true);
                            }
                            ++nExceptions;
                        }
                    });

                    if (nExceptions > 0)
                    {
                        SendAndLogMessage("{0} spectra failed in processing", nExceptions);
                    }

                    var tasksArray = tasks.ToArray();
                    // WaitAll throws an AggregateException if any task faulted. A failed spectrum
                    // only loses its own features: the loop below logs each failed task.
                    try
                    {
                        Task.WaitAll(tasksArray);
                    }
                    catch (AggregateException)
                    {
                    }

                    // Only tasks that ran to completion contribute; a faulted task's exception
                    // message goes to the debug log and its spectrum adds no features.
                    for (int i = 0; i < tasksArray.Length; ++i)
                    {                        
                        if (tasksArray[i].Status == TaskStatus.RanToCompletion)
                        {
                            featuresFirstSearch.AddRange(tasksArray[i].Result[0]);
                            if (tasksArray[i].Result.Count > 1)
                            {                                
                                featuresSecondSearch.AddRange(tasksArray[i].Result[1]);
                            }
                        }
                        else
                        {
                            s_log.Debug("Feature extraction failed:" + tasksArray[i].Exception.Message);
                        }
                    }                    

#pragma warning disable CA2000 // Dispose objects before losing scope
                    // Tasks are disposed after their results have been copied into the feature
                    // lists.
                    foreach (var t in tasks)
                        t.Dispose();
#pragma warning restore CA2000 // Dispose objects before losing scope
                    
                    // Runs before features are saved and validated, so the saved files and
                    // validation both see the values set from the model.
                    if (bUseSSRCalcModel)
                    {
                        FeatureProcessor.CalculateHydrophobicities(SSRCalcParamFile.Value, featuresFirstSearch, featuresSecondSearch, this);
                    }
                    if (SavePreFeatures.Value)
                    {
                        // All writes happen inside a SetPredictableEnvironment scope that is
                        // disposed when writing ends.
                        using (var env = new SetPredictableEnvironment())
                        {
                            Extractor.WriteFirstLine(scratchDir);
                            foreach (var f in featuresFirstSearch)
                            {
                                Extractor.WriteToFeaturesFile(FeatureExtractor.Features2TabString(f));
                            }
                            
                            foreach (var f in featuresSecondSearch)
                            {
                                Extractor.WriteToChimericSpectraFeaturesFile(FeatureExtractor.Features2TabString(f));
                            }
                        }
                    }
                }
                // Called after each file, outside the reader's using block, whether or not
                // features were saved.
                Extractor.End();

                // A file that fails the checks is skipped entirely: no validation, and in combined
                // mode its features never reach the combined result.
                if (!CheckValidationPossibility(
                    fileName,
                    featuresFirstSearch,
                    featuresSecondSearch))
                    continue;

                if (featuresFirstSearch.Count > 0)
                {
                   // Per-file mode uses a fresh processor each time; combined mode reuses fp, and
                   // scvr (null in per-file mode) accumulates features across files.
                   FeatureProcessor.ValidationResult vr = (ValidationPerFile.Value ? new FeatureProcessor() : fp).PerformValidation(
                        featuresFirstSearch,
                        featuresSecondSearch,
                        HighConfThreshold.Value,
                        MiddleConfThreshold.Value,
                        sslEndTime,
                        scratchDir,
                        scvr,
                        bFDRonPeptideLevel);

                    // In combined mode nothing is written here; results wait for the final step
                    // after the loop.
                    if (ValidationPerFile.Value)
                    {
                        FinalizeValidationResults(vr, featuresFirstSearch, featuresSecondSearch, searchNodeInfo, fileName);
                    }
                }
            }
            if (!ValidationPerFile.Value)
            {
                // Runs even if every file was skipped, and stores results for all files at once
                // without a file name filter.
                FeatureProcessor.ValidationResult vr = FeatureProcessor.FinalizeCombinedValidation(scvr, bFDRonPeptideLevel, sslEndTime);

                FinalizeValidationResults(vr, scvr.AllFeaturesFirstSearch, scvr.AllFeaturesSecondSearch, searchNodeInfo);
            }
        }

        // Logs the validation summary, writes retention time properties when enabled, replaces the
        // search node's main PSM score with each PSM's combined score, and updates confidences.
        // With fileName set only PSMs of that spectrum file get new scores; without it all PSMs
        // are updated.
        private void FinalizeValidationResults(FeatureProcessor.ValidationResult vr,
                                        List<FeaturesForPSM> featuresFirstSearch,
                                        List<FeaturesForPSM> featuresSecondSearch,
                                        ProcessingNodeInfo searchNodeInfo,
                                        string fileName = null)
        {
            string resultString = vr.ToLogString();
            SendAndLogMessage(resultString, true);

            // The four epercolator result blocks go only to the debug log, not to the user-visible
            // messages.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine();
            sb.AppendLine("epercolator : First Search; No Retention time");
            sb.AppendLine(vr.epercolatorFirstSearchAll);
            sb.AppendLine();
            sb.AppendLine("epercolator : First Search; With Retention time");
            sb.AppendLine(vr.epercolatorFirstSearchRT);
            sb.AppendLine();
            sb.AppendLine("epercolator : Second Search; No Retention time");
            sb.AppendLine(vr.epercolatorSecondSearchAll);
            sb.AppendLine();
            sb.AppendLine("epercolator : Second Search; With Retention time");
            sb.AppendLine(vr.epercolatorSecondSearchRT);
            s_log.Debug(sb.ToString());

            // Lazily concatenated and enumerated again for each use below; feature ids must be
            // unique across both searches for the dictionaries built from it.
            IEnumerable<FeaturesForPSM> featuresBothSearches = featuresFirstSearch.Concat(featuresSecondSearch);

            if (bUseSSRCalcModel)
            {
                OutputRTFeatures(searchNodeInfo, featuresBothSearches);
            }

            // Both collections are read once per node instance; per-file calls reuse them and
            // filter by file name each time.
            if (allTargets == null)
            {
                allTargets = EntityDataService.CreateEntityItemReader().ReadAll<TargetPeptideSpectrumMatch>(null);
                allDecoys = EntityDataService.CreateEntityItemReader().ReadAll<DecoyPeptideSpectrumMatch>(null);
            }
            IEnumerable<TargetPeptideSpectrumMatch> targets = allTargets;
            IEnumerable<DecoyPeptideSpectrumMatch> decoys = allDecoys;

            if (!StringHelper.IsNullOrEmpty(fileName))
            {
                targets = allTargets.Where(p => p.SpectrumFileName.Equals(fileName));
                decoys = allDecoys.Where(p => p.SpectrumFileName.Equals(fileName));
            }
            // Maps feature id to runtimeCombiScore; ToDictionary throws ArgumentException if two
            // features share an id.
            var qDict = featuresBothSearches.ToDictionary(a => a.id, b => b.runtimeCombiScore);

            // Write into PSM entity
            var mainScore = searchNodeInfo.Scores.FirstOrDefault(
                        s => s.IsMainScore && s.DataType == "http://thermo.magellan.com/owl/DataTypes/Psms");

            // The accessor points at the search node's main PSM score, so the stored values
            // replace that score rather than adding a new column.
            PropertyAccessor<TargetPeptideSpectrumMatch> scProperty
                        = ProcessingServices.PeptideSpectrumMatchService.GetTargetPsmScoreProperty(searchNodeInfo, mainScore);

            var TargetsWithScore = new EntityPropertyValues<TargetPeptideSpectrumMatch>(EntityDataService, scProperty);

            foreach (TargetPeptideSpectrumMatch t in targets)
            {
                double val = 0.0;
                // A PSM whose PeptideID has no feature, for example from a skipped file, is
                // written with 0.0 because TryGetValue sets the default on a miss.
                qDict.TryGetValue(t.PeptideID, out val);

                TargetsWithScore.Add(t, val);
            }

            // All target values are written in one batch after the loop.
            EntityDataService.UpdateItems(TargetsWithScore);

            // now decoys
            PropertyAccessor<DecoyPeptideSpectrumMatch> scPropertyD =
                ProcessingServices.PeptideSpectrumMatchService.GetDecoyPsmScoreProperty(searchNodeInfo, mainScore);

            // Decoys read the same score dictionary as targets, keyed by PeptideID.
            var DecoysWithScore = new EntityPropertyValues<DecoyPeptideSpectrumMatch>(EntityDataService, scPropertyD);
            foreach (DecoyPeptideSpectrumMatch d in decoys)
            {
                double val = 0.0;
                qDict.TryGetValue(d.PeptideID, out val);

                DecoysWithScore.Add(d, val);
            }

            EntityDataService.UpdateItems(DecoysWithScore);

            // Confidence per feature id from FeaturesForPSMHelper.PDConfidence; the same
            // dictionary goes to both the target and the decoy update.
            var qDictConfidences = featuresBothSearches.ToDictionary(a => a.id, b => FeaturesForPSMHelper.PDConfidence(b));
            ProcessingServices.PeptideValidationService.UpdateTargetPsmConfidences(
                this.WorkflowID,
                qDictConfidences);
            ProcessingServices.PeptideValidationService.UpdateDecoyPsmConfidences(
                this.WorkflowID,
                qDictConfidences);
        }

        // Stores two values per PSM: predicted RT as RT minus DRT and delta RT as DRT. Example: RT
        // 35.2 and DRT 1.5 store 33.7 and 1.5. Features with TargetDecoy -1 go to decoy PSMs, all
        // others, including 0, to target PSMs.
        private void OutputRTFeatures(ProcessingNodeInfo processingNodeInfo, IEnumerable<FeaturesForPSM> featuresFirstSecondSearch)
        {
            // GetOrCreate returns the existing property on later calls, so repeated per-file calls
            // write into the same two columns.
            var SSR_Prop = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetPeptideSpectrumMatch, double>(
                                        this.ProcessingNodeInfo,
                                        this.WorkflowID,
                                        @"Predicted RT",
                                        GridVisibility.VisibleAndSortable,
                                        "Predicted RT", PlotType.Scatter, "0.00",
                                        GridCellHAlign.Right,
                                        null, GroupVisibility.UserVisible);
            var deltaSSR_Prop = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetPeptideSpectrumMatch, double>(
                                        this.ProcessingNodeInfo,
                                        this.WorkflowID,
                                        @"Delta RT",
                                        GridVisibility.VisibleAndSortable,
                                        "Delta RT", PlotType.Scatter, "0.00",
                                        GridCellHAlign.Right,
                                        null, GroupVisibility.UserVisible);
            // Each map is built by its own pass over the features; duplicate ids make ToDictionary
            // throw.
            var psmSSRcalc = featuresFirstSecondSearch.Where(x => x.TargetDecoy != -1).ToDictionary(a => a.id, b => b.RT - b.DRT);
            var psmDeltaSSRcalc = featuresFirstSecondSearch.Where(x => x.TargetDecoy != -1).ToDictionary(a => a.id, b => b.DRT);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(SSR_Prop, this.WorkflowID, psmSSRcalc);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(deltaSSR_Prop, this.WorkflowID, psmDeltaSSRcalc);

            var SSR_Prop_d = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<DecoyPeptideSpectrumMatch, double>(
                                        this.ProcessingNodeInfo,
                                        this.WorkflowID,
                                        @"Predicted RT",
                                        GridVisibility.VisibleAndSortable,
                                        "Predicted RT", PlotType.Scatter, "0.00",
                                        GridCellHAlign.Right,
                                        null, GroupVisibility.UserVisible);
            var deltaSSR_Prop_d = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<DecoyPeptideSpectrumMatch, double>(
                                        this.ProcessingNodeInfo,
                                        this.WorkflowID,
                                        @"Delta RT",
                                        GridVisibility.VisibleAndSortable,
                                        "Delta RT", PlotType.Scatter, "0.00",
                                        GridCellHAlign.Right,
                                        null, GroupVisibility.UserVisible);
            var psmSSRcalc_d = featuresFirstSecondSearch.Where(x => x.TargetDecoy == -1).ToDictionary(a => a.id, b => b.RT - b.DRT);
            var psmDeltaSSRcalc_d = featuresFirstSecondSearch.Where(x => x.TargetDecoy == -1).ToDictionary(a => a.id, b => b.DRT);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(SSR_Prop_d, this.WorkflowID, psmSSRcalc_d);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(deltaSSR_Prop_d, this.WorkflowID, psmDeltaSSRcalc_d);
        }

        // Receives retention time model messages because this node passes itself to
        // CalculateHydrophobicities; they go to the debug log only.
        void ISSRCalcLogger.WriteLine(string value)
        {
            s_log.Debug(value);
        }

        // Formats with string.Format before logging, so a format string that does not match its
        // arguments throws FormatException here.
        void ISSRCalcLogger.WriteLine(string format, params object[] arg)
        {
            s_log.Debug(string.Format(format, arg));
        }

        /// <summary>
        /// Returns an empty score dictionary for the given file.
        /// </summary>
        /// <param name="featureFileName">Full path to feature file.</param>
        /// <returns>Empty dictionary mapping scores to peptide id.</returns>
        private Dictionary<int, double> RunPercolatorForRawFile(string featureFileName)
        {
            // A new instance is created on every call, and featureFileName is not read.
            return new Dictionary<int, double>();
        }

        /// <summary>
        /// Get assertions for all proteins
        /// </summary>
        /// <param name="WorkflowID"></param>
        /// <param name="decoyIdentifier">Decoy identifier.</param>
        /// <returns>Dictionary connecting protein IDs with assertion (-1 or 1). </returns>
        private Dictionary<int, int> ReadProteinAssertions(int WorkflowID, string decoyIdentifier)
        {
            // Keys are PeptideID values from the query, each with 1 when all its protein
            // descriptions are targets, -1 when all are decoys and 0 when both kinds occur.
            var result = new Dictionary<int, int>();
            using (var connection = GlobalServices.Instance.Get<IDbConnectionManager>().OpenConnection(WorkflowID))
            {
                using (var command = connection.CreateCommand())
                {
                    try
                    {
                        // Sorting by PeptideID puts all rows of a peptide next to each other,
                        // which the loop needs to close a peptide when the ID changes and to add
                        // each key only once.
                        command.CommandText = "SELECT PeptidesProteins.PeptideID as PeptideID, ProteinAnnotations.Description as ProteinDescription from PeptidesProteins INNER JOIN ProteinAnnotations on PeptidesProteins.ProteinID = ProteinAnnotations.ProteinID ORDER BY PeptideID";
                        using (var r = command.ExecuteReader())
                        {
                            var idxPeptideId = r.GetOrdinal("PeptideID");
                            var idxProteinDescription = r.GetOrdinal("ProteinDescription");
                            if (idxPeptideId == -1)
                            {
                                //Requested column are not available in query.
                                throw new MagellanDBException("Column 'PeptideID' is missed.");
                            }
                            if (idxProteinDescription == -1)
                            {
                                //Requested column are not available in query.
                                throw new MagellanDBException("Column 'ProteinDescription' is missed.");
                            }
                            // A description counts as decoy only when it starts with ">" and the
                            // identifier, so with "REV" the description ">REV_abc" is a decoy
                            // while "REV_abc" without the marker is a target.
                            string stringToFind = ">" + decoyIdentifier;
                            // -1 marks that no peptide has been seen yet, so the first row flushes
                            // nothing; this check treats only non-negative IDs as real.
                            int curPeptId = -1;
                            bool targetFound = false;
                            bool decoyFound = false;
                            while (r.Read())
                            {
                                int peptId = r.GetInt32(idxPeptideId);
                                string protDescr = r.GetString(idxProteinDescription);
                                // Example: rows (7, ">REV_a"), (7, ">sp_b"), (9, ">REV_c") store 7
                                // as 0 when 9 arrives; 9 is stored as -1 after the loop.
                                if (curPeptId != peptId && curPeptId >= 0)
                                {
                                    int targetDecoy = 0;
                                    if (targetFound && !decoyFound) targetDecoy = 1;
                                    if (!targetFound && decoyFound) targetDecoy = -1;
                                    result.Add(curPeptId, targetDecoy);
                                    targetFound = false;
                                    decoyFound = false;
                                }
                                curPeptId = peptId;
                                if (protDescr.StartsWith(stringToFind))
                                {
                                    decoyFound = true;
                                }
                                else
                                {
                                    targetFound = true;
                                }
                            }
                            // process last data row
                            if (curPeptId >= 0)
                            {
                                // Without this step the last peptide's rows would never be stored;
                                // an empty result set leaves curPeptId at -1 and returns an empty
                                // dictionary.
                                int targetDecoy = 0;
                                if (targetFound && !decoyFound) targetDecoy = 1;
                                if (!targetFound && decoyFound) targetDecoy = -1;
                                result.Add(curPeptId, targetDecoy);
                            }
                        }
                    }
                    catch (System.Data.Common.DbException ex)
                    {
                        
                        // Database errors are rethrown as MagellanDBException carrying the
                        // original exception's text in its message.
                        throw new MagellanDBException("DbException raised:" + ex);
                    }
                }
            }

            return result;
        }

        // Runs the statements of a string resource, split at each semicolon, in one transaction on
        // the workflow database. The first failing statement rolls everything back, reports itself
        // with the error, and ends the method; only when all succeed is the transaction committed.
        private void FixSpectraSecondSearch()
        {
            string[] commands = Elutator.Properties.Resources.FIXSPECTRASS.Split(new char[] { ';' });
            using (var connection = GlobalServices.Instance.Get<IDbConnectionManager>().OpenConnection(this.WorkflowID))
            {
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        foreach (var commandText in commands)
                        {
                            try
                            {                        
                                // One command object is reused; only its text changes between
                                // statements.
                                command.CommandText = commandText;
                                command.ExecuteNonQuery();
                            }
                            catch (System.Data.Common.DbException ex)
                            {
                                // Rollback undoes the statements already run in this call; the
                                // method then returns without rethrowing, so its caller carries
                                // on.
                                transaction.Rollback();
                                var msg = "Failed to fix spectra for second search results; " +
                                            "Proteins inference might be incomplete ... \r\n" +
                                                commandText +
                                                "\r\nDbException: \r\n" + ex.ToString();
                                SendAndLogMessage(msg, true);
                                s_log.Debug(msg);
                                return;
                            }
                        }

                        transaction.Commit();
                    }
                }
            }            
        }

#endregion
    }
}
