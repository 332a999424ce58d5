// Stand-in for the host program's node framework (the host is not available here): node base
// classes, node and parameter attributes, parameters, services. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
        ProcessingNodeInfo ProcessingNodeInfo { get; }
    }

    public interface IWorkflow
    {
        List<WorkflowNode> ProcessingNodes { get; }
        List<SpectrumFile> InputFiles { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string connectionPoint, string dataType)
        {
            ConnectionPoint = connectionPoint;
            DataType = dataType;
        }

        public string ConnectionPoint { get; private set; }
        public string DataType { get; private set; }
        public string[] DataTypeAttributes { get; set; }
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public enum ParameterPurpose
    {
        None,
        PeptideIdentificationPurpose,
        PeptideValidationPurpose
    }

    public enum UsageConstraint
    {
        None,
        OncePerWorkflow
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; private set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string DisplayName { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
        public string Description { get; set; }
        public bool Visible { get; set; }
        public string WorkflowType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    /// <summary>The host creates each parameter field of a node from this attribute.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ParameterAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool ValueRequired { get; set; }
        public string DefaultValue { get; set; }
        public int Position { get; set; }
        public bool IsHidden { get; set; }
        public bool IsAdvanced { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }
    }

    public sealed class BooleanParameterAttribute : ParameterAttribute
    {
    }

    public sealed class StringParameterAttribute : ParameterAttribute
    {
        public string EditorGuid { get; set; }
    }

    public sealed class DoubleParameterAttribute : ParameterAttribute
    {
    }

    public sealed class StringSelectionParameterAttribute : ParameterAttribute
    {
        public string[] SelectionValues { get; set; }
    }

    public abstract class Parameter
    {
        public string Name { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }

        /// <summary>Sets the value from its text, as the host does with a DefaultValue.</summary>
        public abstract void Parse(string text);
    }

    public class BooleanParameter : Parameter
    {
        public bool Value { get; set; }

        public override void Parse(string text)
        {
            Value = bool.Parse(text);
        }
    }

    public class StringParameter : Parameter
    {
        public string Value { get; set; }

        public override void Parse(string text)
        {
            Value = text;
        }
    }

    public class DoubleParameter : Parameter
    {
        public double Value { get; set; }

        public override void Parse(string text)
        {
            Value = double.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public class IntegerParameter : Parameter
    {
        public int Value { get; set; }

        public override void Parse(string text)
        {
            Value = int.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public class SimpleSelectionParameter<T> : Parameter
    {
        public T Value { get; set; }

        public override void Parse(string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class MassToleranceParameter : Parameter
    {
        public MassTolerance Value { get; set; }

        public override void Parse(string text)
        {
            Value = MassTolerance.Parse(text);
        }
    }

    public class ProcessingNodeScore
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public bool IsMainScore { get; set; }
    }

    public class ProcessingNodeInfo
    {
        public int ProcessingNodeNumber { get; set; }
        public List<ProcessingNodeScore> Scores { get; } = new List<ProcessingNodeScore>();
    }

    public class ResultsArguments : EventArgs
    {
        public string[] DataTypes { get; protected set; }
    }

    public class SingleResultsArguments : ResultsArguments
    {
        public SingleResultsArguments(string[] dataTypes, IProcessingNode sender)
        {
            DataTypes = dataTypes;
        }
    }

    public static class ServerConfiguration
    {
        public static string WorkFlowScratchDirectory { get; set; }
    }

    public class ProcessingServices
    {
        internal ProcessingServices(Workflow workflow, EntityDataStore store)
        {
            CurrentWorkflow = workflow;
            SpectrumFileReaderFactory = new SpectrumFileReaderFactory();
            AminoAcidModificationService = new AminoAcidModificationService(store);
            PeptideSpectrumMatchService = new PeptideSpectrumMatchService();
            PeptideValidationService = new PeptideValidationService(store);
            EntityDataStorageService = new EntityDataStorageService(store);
            ReportFileSettingsService = new ReportFileSettingsService();
        }

        public Workflow CurrentWorkflow { get; private set; }
        public SpectrumFileReaderFactory SpectrumFileReaderFactory { get; private set; }
        public AminoAcidModificationService AminoAcidModificationService { get; private set; }
        public PeptideSpectrumMatchService PeptideSpectrumMatchService { get; private set; }
        public PeptideValidationService PeptideValidationService { get; private set; }
        public EntityDataStorageService EntityDataStorageService { get; private set; }
        public ReportFileSettingsService ReportFileSettingsService { get; private set; }
    }

    /// <summary>
    /// Base of the processing nodes. The constructor creates every parameter field from its
    /// attribute's DefaultValue; the host sets the services and numbers before it starts a node.
    /// </summary>
    public abstract class ProcessingNode : IProcessingNode
    {
        protected ProcessingNode()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = (ParameterAttribute)Attribute.GetCustomAttribute(field, typeof(ParameterAttribute));
                if (attribute == null || !typeof(Parameter).IsAssignableFrom(field.FieldType))
                    continue;
                var parameter = (Parameter)Activator.CreateInstance(field.FieldType);
                parameter.Name = field.Name;
                parameter.IntendedPurpose = attribute.IntendedPurpose;
                parameter.Parse(attribute.DefaultValue);
                field.SetValue(this, parameter);
            }
        }

        public ProcessingServices ProcessingServices { get; internal set; }
        public EntityDataStore EntityDataService { get; internal set; }
        public int WorkflowID { get; internal set; }
        public int ProcessingNodeNumber { get; internal set; }
        public ProcessingNodeInfo ProcessingNodeInfo { get; internal set; }

        public string DisplayName
        {
            get { return ((ProcessingNodeAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ProcessingNodeAttribute))).DisplayName; }
        }

        public abstract void OnParentNodeFinished(IProcessingNode sender, ResultsArguments eventArgs);

        /// <summary>The host shows node messages in its log: here, standard output.</summary>
        protected void SendAndLogMessage(string message, bool writeToLog)
        {
            Console.WriteLine(message);
        }

        protected void SendAndLogMessage(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        protected void FireProcessingFinishedEvent(ResultsArguments eventArgs)
        {
            // This stub only prints the node's name and data types; the host's version signals
            // that the node's results are ready, which is what leads it to call
            // OnParentNodeFinished on the nodes that follow.
            Console.WriteLine("{0} finished: {1}", DisplayName, string.Join(", ", eventArgs.DataTypes));
        }
    }

    public abstract class ReportProcessingNode : ProcessingNode
    {
        public EntityDataStorageHelperService EntityDataStorageHelperService { get; internal set; }

        protected void ReportTotalProgress(double progress)
        {
            Console.WriteLine("{0}: {1:0%} done", DisplayName, progress);
        }

        protected void ReportSingleStepProgress(double progress, string step)
        {
            Console.WriteLine("{0}: {1} {2:0%}", DisplayName, step, progress);
        }
    }
}
