/*
 * Consensus-workflow node that, once its parent finishes, gives each peptide group a confidence
 * equal to the highest MatchConfidence among its related PSMs. It does this first for target
 * groups and then for decoy groups. For each type it registers a new dynamic confidence property,
 * writes the values into a scratch table in batches, moves them into entity storage and drops the
 * scratch table. It then sets the default sort of that type: the new confidence first, then the
 * other peptide-group confidence columns, then the matching main-score columns. Finally it
 * announces the peptide group data as finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using log4net;

using CYDARIO.Elutator.Utils;

using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Proteomics;

using Thermo.Magellan.Utilities;

using Thermo.PD.EntityDataFramework;

namespace CYDARIO.Elutator
{
    /// <summary>
    /// ReportPeptideValidatorNode that implements a peptide group validator.
    /// </summary>
    [ProcessingNode("A7783E8D-CEA1-4881-BC9E-64373E992C85",
                Category = "Peptide Validation",
                SubCategory = "PeptideValidation",
                DisplayName = "Peptide Validator for Elutator",
                MainVersion = 1,
                MinorVersion = 0,
                Description = "Validates PSMs with Elutator",
                WorkflowType = "Consensus", Visible = true)]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.OncePerWorkflow)]
    [LegalInformation(LegalNotice =
        "(C) Jane Doe, John Roe, Alex Poe, and Sam Moe\r\n" +
        "  Example Lab\r\n" +
        "  Example College")]
    [Thermo.Magellan.BL.Processing.Interfaces.ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/WithDecoys" })]
    [Thermo.Magellan.BL.Processing.Interfaces.ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/PeptideGroups")]
    [Thermo.Magellan.BL.Processing.Interfaces.ConnectionPointDataContract("Outgoing", "http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new[] {
            "http://thermo.magellan.com/owl/DataTypes/ScoredWithPEP",
            "http://thermo.magellan.com/owl/DataTypes/ScoredWithQValue",
            "http://thermo.magellan.com/owl/DataTypes/Validated",
            "http://thermo.magellan.com/owl/DataTypes/WithDecoys"
        })]
    [Thermo.Magellan.BL.Processing.Interfaces.ConnectionPointDataContract("Outgoing", "http://thermo.magellan.com/owl/DataTypes/PeptideGroups",
        DataTypeAttributes = new[] {
            "http://thermo.magellan.com/owl/DataTypes/ScoredWithPEP",
            "http://thermo.magellan.com/owl/DataTypes/ScoredWithQValue",
            "http://thermo.magellan.com/owl/DataTypes/Validated",
            "http://thermo.magellan.com/owl/DataTypes/WithDecoys"
        })]
    public class ReportPeptideValidatorNode : ReportProcessingNode
    {       
        /// <summary>
        /// Called when the parent node is finished.
        /// </summary>
        /// <param name="sender">The node that raised the event.</param>
        /// <param name="eventArgs">The arguments for the event.</param>
        public override void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs)
        {
            // Validation runs to completion before the finished event is raised, so downstream
            // nodes see confidences already stored.
            ValidatePsmsAndPeptideGroups();

            // Only the peptide group data type is announced here, although the node also declares
            // a PSM output contract.
            FireProcessingFinishedEvent(
                new SingleResultsArguments(
                    new[] { "http://thermo.magellan.com/owl/DataTypes/PeptideGroups" },
                    this));

        }

        /// <summary>Sets peptide group confidences.</summary>
        protected void ValidatePsmsAndPeptideGroups()
        {
            // Target
            SetConfidencesInPeptideGroups<TargetPeptideSpectrumMatch, TargetPeptideGroup>();
            // Progress is split evenly: the target pass ends at half of the total and the decoy
            // pass at the whole.
            ReportTotalProgress(0.5);

            // Decoy
            SetConfidencesInPeptideGroups<DecoyPeptideSpectrumMatch, DecoyPeptideGroup>();
            ReportTotalProgress(1.0);

        }


        /// <summary>
        /// Sets peptide group confidences.
        /// </summary>
        /// <typeparam name="TPsm">The type of the psm.</typeparam>
        /// <typeparam name="TPeptide">The type of the peptide.</typeparam>
        private void SetConfidencesInPeptideGroups<TPsm, TPeptide>()
            where TPsm : PeptideSpectrumMatch
            where TPeptide : ReportPeptideGroup
        {
            // Create property accessors
            var psmConfidenceAccessor = EntityDataService.GetProperty<TPsm, MatchConfidence>(psm => psm.MatchConfidence);
            // Each call registers a new property under this node's number, so the target and decoy
            // passes each get their own confidence column.
            var peptideConfidenceAccessor = CreateConfidenceProperty<TPeptide>();

            // Values are staged in this table and reach entity storage only through
            // TransferScratchTable below.
            var scratchTableName = EntityDataStorageHelperService.AddScratchTable(peptideConfidenceAccessor);

            // The count is used twice: as the empty-case test and as the denominator of the
            // progress fraction.
            var noOfPeptides = EntityDataService.GetEntityItemCount<TPeptide>(EntityDataFilterSet.CreateEmptyFilterSet());
            // With no groups of this type there is nothing to write, so the batch, transfer and
            // column-order steps are all bypassed and the scratch table is removed at once.
            if (noOfPeptides == 0)
            {
                EntityDataStorageHelperService.RemoveScratchTable(scratchTableName);
                return;
            }

            // Calculates consensus psm confidences for peptide groups
            var peptideConfidences = new EntityPropertyValues<TPeptide>(
                    EntityDataService, 
                    peptideConfidenceAccessor) { Capacity = 100000 };


            // An empty property list reads the groups without extra columns; only the group entity
            // is needed to key its confidence value.
            var peptideReaderSettingsWithoutSpecialProperties = ReaderSettings.CreateForProperties(new string[0]);

            // Joined PSMs are read with just their MatchConfidence, the only value the Max below
            // needs.
            var joinedPsmReaderSettings
                 = ReaderSettings.CreateForProperties(
                     psmConfidenceAccessor.Name);

            int counter = 0;
            // Each item pairs a peptide group (Item1) with its related PSMs of type TPsm (Item2);
            // the empty filter sets make every group visited.
            foreach (var relatedPeptideGroup
                in EntityDataService.CreateEntityItemReader().ReadAllFlat<TPeptide, TPsm>(
                    EntityDataFilterSet.CreateEmptyFilterSet(),
                    peptideReaderSettingsWithoutSpecialProperties,
                    joinedPsmReaderSettings))
            {
                // A group with no related PSMs of this type keeps Low.
                MatchConfidence peptideGroupConfidence = MatchConfidence.Low;

                if (relatedPeptideGroup.Item2.Count > 0)
                {
                    // Takes the greatest value under the MatchConfidence enum's ordering.
                    peptideGroupConfidence = relatedPeptideGroup.Item2.Max(psm => psm.MatchConfidence);
                }

                peptideConfidences.Add(relatedPeptideGroup.Item1, peptideGroupConfidence);
                // The flush threshold matches the Capacity set above, so at most one batch of
                // 100,000 values is held in memory; Clear empties the buffer for reuse.
                if (peptideConfidences.Count >= 100000)
                {
                    EntityDataStorageHelperService.InsertIntoScratch(scratchTableName, peptideConfidences.PropertyValues);
                    peptideConfidences.Clear();
                }

                counter++;
                // Progress goes out every 5000 groups; with 20000 groups it reports 0.25, 0.5,
                // 0.75 and 1.0 of this step.
                if ((counter % 5000) == 0)
                {
                    ReportSingleStepProgress((double)counter / noOfPeptides, "Progress");
                }
            }
            // Writes the last partial batch; with 250,000 groups the loop inserts two full batches
            // and this inserts the remaining 50,000.
            if (peptideConfidences.Count > 0)
            {
                EntityDataStorageHelperService.InsertIntoScratch(scratchTableName, peptideConfidences.PropertyValues);
            }

            // Transfer must come before removal, or the staged values would be dropped with the
            // table.
            EntityDataStorageHelperService.TransferScratchTable(scratchTableName);
            EntityDataStorageHelperService.RemoveScratchTable(scratchTableName);


            // Order by Property Group ID (which corresponds to the result item id)
            var peptidePropertyAccessors =
                EntityDataService.GetProperties<TPeptide>("ResultItemDataPurpose/PeptideGroupConfidence")
                    .OrderBy(p => p.PropertyGroup.ID).ToList();

            // remove confidence from grid. Will be added as first parameter later
            peptidePropertyAccessors.Remove(peptideConfidenceAccessor);

            //save groupIDs from the peptide group properties
            var propertyGroupIDs = new HashSet<int>(peptidePropertyAccessors.Select(p => p.PropertyGroup.ID));

            // now we add the confidence as first parameter of the peptidePropertyAccessors list
            peptidePropertyAccessors.Insert(0, peptideConfidenceAccessor);

            // Get all main score properties of the peptide groups with same propertyGroupID as defined above
            var psmPropertyAccessors =
                    EntityDataService.GetProperties<TPeptide>("http://thermo.magellan.com/owl/Scores/MainScore")
                        .Where(p => propertyGroupIDs.Contains(p.PropertyGroup.ID))
                        .OrderBy(p => p.PropertyGroup.ID);

            // Final column order: new confidence, the other peptide-group confidences by property
            // group ID, then main scores of those same groups by ID.
            var viewableProperties = peptidePropertyAccessors.Concat(psmPropertyAccessors).ToArray();

            // Sets the default sorting for TPeptide in the report file; target and decoy types
            // each get their own set from their own pass.
            ProcessingServices.ReportFileSettingsService.SetSortConditionSet<TPeptide>(EntityDataService, SortConditionSet.Create(viewableProperties));

        }



        /// <summary>
        /// Adds confidence properties to the entity property manager.
        /// </summary>
        protected PropertyAccessor<TPeptide> CreateConfidenceProperty<TPeptide>()
        where TPeptide : ReportPeptideGroup
        {
            // Descending sort direction puts the greatest confidence values first when the grid
            // sorts by this column.
            var confidenceAccessor = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TPeptide, MatchConfidence>(
                               new PropertyDescription
                               {
                                   Description = "The level of confidence for this identified peptide group",
                                   SortDirection = DataColumnSortDirection.Descending,
                                   DataPurpose = "ResultItemDataPurpose/PeptideGroupConfidence",
                                   DisplayName = "Confidence"
                               });

            // The column is read-only, shown through the toolbox, centered, and drawn by the cell
            // control identified by the GUID.
            confidenceAccessor.GridDisplayOptions = new GridDisplayOptions
            {
                AllowEdit = false,
                DataVisibility = GridVisibility.Toolbox,
                TextHAlign = GridCellHAlign.Center,
                GridCellControlGuid = "4BBDF05C-DCF6-4AA3-B209-DCD1AB51E717",
                VisiblePosition = 100
            };

            // Confidence is a discrete level, so it is plotted as categories.
            confidenceAccessor.PlottingOptions = new PlottingOptions { PlotType = PlotType.Category };

            // Registration must precede the scratch table and reader calls that use this accessor.
            EntityDataService.RegisterProperties<TPeptide>(ProcessingNodeNumber, confidenceAccessor);

            // The same instance is later taken out of the sort list and put back at its head.
            return confidenceAccessor;
        }
    }
}
