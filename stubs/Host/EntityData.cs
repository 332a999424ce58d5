// Stand-in for the host program's result store (the host is not available here): entities with
// their additional values, properties, readers, scratch tables and peptide groups, all in memory.
// Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.Proteomics;
using Thermo.PD.EntityDataFramework;

namespace Thermo.Magellan.EntityDataFramework
{
    public enum GridVisibility
    {
        Toolbox,
        VisibleAndSortable
    }

    public enum GridCellHAlign
    {
        Center,
        Right
    }

    public enum PlotType
    {
        Category,
        Scatter
    }

    public enum GroupVisibility
    {
        UserVisible
    }

    public enum DataColumnSortDirection
    {
        Ascending,
        Descending
    }

    /// <summary>Values by property name; GetValue gives null for a value not stored.</summary>
    public class AdditionalValueCollection : Dictionary<string, object>
    {
        public object GetValue(string name)
        {
            object value;
            return TryGetValue(name, out value) ? value : null;
        }
    }

    public abstract class DynamicEntity
    {
        public AdditionalValueCollection AdditionalValues { get; } = new AdditionalValueCollection();
    }

    public class EntityDataFilterSet
    {
        public static EntityDataFilterSet CreateEmptyFilterSet()
        {
            return new EntityDataFilterSet();
        }
    }

    public class ReaderSettings
    {
        public string[] PropertyNames { get; private set; }

        public static ReaderSettings CreateForProperties(params string[] propertyNames)
        {
            return new ReaderSettings { PropertyNames = propertyNames };
        }
    }

    public class PropertyGroup
    {
        public int ID { get; set; }
    }

    public class GridDisplayOptions
    {
        public bool AllowEdit { get; set; }
        public GridVisibility DataVisibility { get; set; }
        public GridCellHAlign TextHAlign { get; set; }
        public string GridCellControlGuid { get; set; }
        public int VisiblePosition { get; set; }
    }

    public class PlottingOptions
    {
        public PlotType PlotType { get; set; }
    }

    public class PropertyDescription
    {
        public string Description { get; set; }
        public DataColumnSortDirection SortDirection { get; set; }
        public string DataPurpose { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>A column of an entity table; values are stored in AdditionalValues under Name.</summary>
    public class PropertyAccessor<T>
    {
        public string Name { get; set; }
        public string DataPurpose { get; set; }
        public PropertyGroup PropertyGroup { get; set; }
        public GridDisplayOptions GridDisplayOptions { get; set; }
        public PlottingOptions PlottingOptions { get; set; }
    }

    public static class PropertyAccessorFactory
    {
        public static PropertyAccessor<T> CreateDynamicPropertyAccessor<T, TValue>(PropertyDescription description)
        {
            return new PropertyAccessor<T> { Name = description.DisplayName, DataPurpose = description.DataPurpose };
        }
    }

    public class SortConditionSet
    {
        public string[] PropertyNames { get; private set; }

        public static SortConditionSet Create<T>(params PropertyAccessor<T>[] properties)
        {
            return new SortConditionSet { PropertyNames = properties.Select(p => p.Name).ToArray() };
        }
    }

    /// <summary>
    /// The result store of one workflow: PSMs, peptide groups, the registered properties and the
    /// modifications the search used.
    /// </summary>
    public class EntityDataStore
    {
        internal List<DynamicEntity> Items { get; } = new List<DynamicEntity>();
        internal List<object> Properties { get; } = new List<object>();
        internal List<AminoAcidModificationDO> Modifications { get; } = new List<AminoAcidModificationDO>();

        public EntityDataStore CreateEntityItemReader()
        {
            return this;
        }

        public IEnumerable<T> ReadAll<T>(EntityDataFilterSet filter)
        {
            return Items.OfType<T>().ToList();
        }

        /// <summary>Each peptide group with the PSMs it holds.</summary>
        public IEnumerable<Tuple<T, List<TRelated>>> ReadAllFlat<T, TRelated>(EntityDataFilterSet filter,
            ReaderSettings settings, ReaderSettings relatedSettings)
            where T : ReportPeptideGroup
        {
            return ReadAll<T>(filter).Select(g => Tuple.Create(g, g.Psms.OfType<TRelated>().ToList())).ToList();
        }

        public int GetEntityItemCount<T>(EntityDataFilterSet filter)
        {
            return Items.OfType<T>().Count();
        }

        public PropertyAccessor<T> GetProperty<T, TValue>(Expression<Func<T, TValue>> property)
        {
            return new PropertyAccessor<T> { Name = ((MemberExpression)property.Body).Member.Name };
        }

        public IEnumerable<PropertyAccessor<T>> GetProperties<T>(string dataPurpose)
        {
            return Properties.OfType<PropertyAccessor<T>>().Where(p => p.DataPurpose == dataPurpose).ToList();
        }

        public void RegisterProperties<T>(int processingNodeNumber, params PropertyAccessor<T>[] properties)
        {
            foreach (var property in properties)
            {
                property.PropertyGroup = new PropertyGroup { ID = processingNodeNumber };
                Properties.Add(property);
            }
        }

        public void UpdateItems<T>(EntityPropertyValues<T> values)
            where T : DynamicEntity
        {
            foreach (var value in values.PropertyValues)
            {
                value.Item1.AdditionalValues[values.Property.Name] = value.Item2;
            }
        }
    }

    public class EntityDataStorageService
    {
        private readonly EntityDataStore store;

        internal EntityDataStorageService(EntityDataStore store)
        {
            this.store = store;
        }

        public PropertyAccessor<T> GetOrCreateNodeInstanceProperty<T, TValue>(ProcessingNodeInfo nodeInfo, int workflowId,
            string name, GridVisibility visibility, string displayName, PlotType plotType, string format,
            GridCellHAlign alignment, string dataPurpose, GroupVisibility groupVisibility)
        {
            var property = store.Properties.OfType<PropertyAccessor<T>>().FirstOrDefault(p => p.Name == name);
            if (property == null)
            {
                property = new PropertyAccessor<T> { Name = name, DataPurpose = dataPurpose };
                store.RegisterProperties(nodeInfo.ProcessingNodeNumber, property);
            }
            return property;
        }

        /// <summary>Sets the property of the PSMs whose PeptideID is a key of values.</summary>
        public void UpdateItems<T, TValue>(PropertyAccessor<T> property, int workflowId, IDictionary<int, TValue> values)
            where T : PeptideSpectrumMatch
        {
            foreach (T psm in store.Items.OfType<T>())
            {
                TValue value;
                if (values.TryGetValue(psm.PeptideID, out value))
                    psm.AdditionalValues[property.Name] = value;
            }
        }
    }
}

namespace Thermo.PD.EntityDataFramework
{
    using Thermo.Magellan.EntityDataFramework;

    /// <summary>Values of one property for a batch of entities.</summary>
    public class EntityPropertyValues<T>
        where T : DynamicEntity
    {
        public EntityPropertyValues(EntityDataStore store, PropertyAccessor<T> property)
        {
            Property = property;
        }

        public PropertyAccessor<T> Property { get; private set; }
        public List<Tuple<T, object>> PropertyValues { get; } = new List<Tuple<T, object>>();

        public int Capacity
        {
            get { return PropertyValues.Capacity; }
            set { PropertyValues.Capacity = value; }
        }

        public int Count
        {
            get { return PropertyValues.Count; }
        }

        public void Add(T item, object value)
        {
            PropertyValues.Add(Tuple.Create(item, value));
        }

        public void Clear()
        {
            PropertyValues.Clear();
        }
    }

    /// <summary>Scratch tables: values gathered apart, then transferred into the store at once.</summary>
    public class EntityDataStorageHelperService
    {
        private readonly Dictionary<string, KeyValuePair<string, List<Tuple<DynamicEntity, object>>>> tables =
            new Dictionary<string, KeyValuePair<string, List<Tuple<DynamicEntity, object>>>>();

        public string AddScratchTable<T>(PropertyAccessor<T> property)
        {
            string name = "Scratch" + tables.Count + "_" + typeof(T).Name + "_" + property.Name;
            tables.Add(name, new KeyValuePair<string, List<Tuple<DynamicEntity, object>>>(property.Name, new List<Tuple<DynamicEntity, object>>()));
            return name;
        }

        public void InsertIntoScratch<T>(string tableName, IEnumerable<Tuple<T, object>> values)
            where T : DynamicEntity
        {
            tables[tableName].Value.AddRange(values.Select(v => Tuple.Create((DynamicEntity)v.Item1, v.Item2)));
        }

        public void TransferScratchTable(string tableName)
        {
            var table = tables[tableName];
            foreach (var value in table.Value)
            {
                value.Item1.AdditionalValues[table.Key] = value.Item2;
            }
        }

        public void RemoveScratchTable(string tableName)
        {
            tables.Remove(tableName);
        }
    }
}

namespace Thermo.Magellan.BL.ReportingData
{
    using Thermo.Magellan.EntityDataFramework;

    /// <summary>The PSMs of one sequence with one set of modifications.</summary>
    public abstract class ReportPeptideGroup : DynamicEntity
    {
        public string Sequence { get; internal set; }
        public string Modifications { get; internal set; }
        internal List<PeptideSpectrumMatch> Psms { get; } = new List<PeptideSpectrumMatch>();
    }

    public class TargetPeptideGroup : ReportPeptideGroup
    {
    }

    public class DecoyPeptideGroup : ReportPeptideGroup
    {
    }

    public class ReportFileSettingsService
    {
        internal Dictionary<Type, SortConditionSet> SortConditionSets { get; } = new Dictionary<Type, SortConditionSet>();

        public void SetSortConditionSet<T>(EntityDataStore store, SortConditionSet sortConditions)
        {
            SortConditionSets[typeof(T)] = sortConditions;
        }
    }
}
