// Stand-in for the host program's workflow data, utilities and service registry (the host is not
// available here). Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;

namespace Thermo.Magellan.BL.Data
{
    public class SpectrumFile
    {
        public SpectrumFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }

    /// <summary>A node of the workflow with its parameters by name.</summary>
    public class WorkflowNode : IProcessingNode
    {
        public WorkflowNode(string displayName, int processingNodeNumber, params Parameter[] parameters)
        {
            DisplayName = displayName;
            ProcessingNodeInfo = new ProcessingNodeInfo { ProcessingNodeNumber = processingNodeNumber };
            Parameters = parameters.ToDictionary(p => p.Name);
        }

        public string DisplayName { get; private set; }
        public ProcessingNodeInfo ProcessingNodeInfo { get; private set; }
        public Dictionary<string, Parameter> Parameters { get; private set; }
    }

    public class Workflow : IWorkflow
    {
        public List<WorkflowNode> ProcessingNodes { get; } = new List<WorkflowNode>();
        public List<SpectrumFile> InputFiles { get; } = new List<SpectrumFile>();

        public IWorkflow GetWorkflow()
        {
            return this;
        }
    }
}

namespace Thermo.Magellan.BL.Data.ExtensionMethods
{
    public static class WorkflowExtensions
    {
        public static ReadOnlyCollection<SpectrumFile> GetWorkflowInputFiles(this IWorkflow workflow)
        {
            return workflow.InputFiles.AsReadOnly();
        }

        public static IEnumerable<Parameter> GetAllProcessingNodeParametersForPurpose(this IWorkflow workflow, ParameterPurpose purpose)
        {
            return workflow.ProcessingNodes.SelectMany(n => n.Parameters.Values).Where(p => p.IntendedPurpose == purpose);
        }
    }
}

namespace Thermo.Magellan.Utilities
{
    public class Range<T>
    {
        public Range(T from, T to)
        {
            From = from;
            To = to;
        }

        public T From { get; private set; }
        public T To { get; private set; }
    }

    public static class StringHelper
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    /// <summary>The host's registry of services, by type.</summary>
    public class GlobalServices
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static GlobalServices Instance { get; } = new GlobalServices();

        public void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T Get<T>()
        {
            return (T)services[typeof(T)];
        }
    }
}

namespace Thermo.Magellan.Exceptions
{
    public class MagellanDBException : Exception
    {
        public MagellanDBException(string message)
            : base(message)
        {
        }
    }
}

namespace Thermo.Magellan.Services.Interfaces
{
    public interface IDbConnectionManager
    {
        IDbConnection OpenConnection(int workflowId);
    }
}
