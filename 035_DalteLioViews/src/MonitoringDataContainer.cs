/*
 * Data holders for monitoring views, with no logic beyond constructors that store their arguments.
 * A container keeps an observable list of titled groups and a memory-bank object used to detect
 * the reset interval. Each group has a list of entries and may carry an instance caption and its
 * own reset information. Entries and flat table lines carry a name, value, unit, resettable and
 * editable flags and optional reset information. That reset information holds an address, bank and
 * ID, plus an optional edit unit and converter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RentaVik.MemoryBanks;

namespace DalteLio.Views
{
    public class MonitoringDataContainer
    {
        /// <summary>
        /// Probes Data
        /// </summary>
        public ObservableCollection<MonitoringGroupClass> Data { get; set; }

        /// <summary>
        /// ECG info to detect reset interval
        /// </summary>
        public MemoryBank0 EcgInfo;

        /// <summary>
        /// Both members start non-null, so callers can add groups straight away; adding or removing
        /// groups notifies bound views because Data is observable.
        /// </summary>
        public MonitoringDataContainer()
        {
            EcgInfo = new MemoryBank0();
            Data = new ObservableCollection<MonitoringGroupClass>();
        }
    }

    public class MonitoringGroupClass
    {
        /// <summary>
        /// Group Title
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// The setter is private, so the list reference is fixed by the constructor, yet its
        /// contents can still change; a plain List raises no change notifications.
        /// </summary>
        public List<MonitoringEntryClass> Entries { get; private set; }

        #region Probe multi-instance
        /// <summary>
        /// Instance Name
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// Show the instance name caption, used on Probes with Multi-Instances
        /// </summary>
        public bool ShowInstance { get; set; }

        /// <summary>
        /// Group-level reset information, kept separately from the ResetInfo of each entry.
        /// </summary>
        public MonitoringResetInfo BankResetInfo;

        #endregion

        /// <summary>
        /// Used for groups without multiple instances: InstanceName and BankResetInfo stay null and
        /// ShowInstance stays false.
        /// </summary>
        public MonitoringGroupClass(string title, List<MonitoringEntryClass> entries)
        {
            Title = title;
            Entries = entries;
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so Title and Entries are set before the
        /// instance and reset fields.
        /// </summary>
        public MonitoringGroupClass(string title, MonitoringResetInfo bankResetInfo, List<MonitoringEntryClass> entries,
            string instanceName, bool showInstance) : this(title, entries)
        {
            InstanceName = instanceName;
            ShowInstance = showInstance;
            BankResetInfo = bankResetInfo;
        }

    }

    public class MonitoringResetInfo
    {
        public int Address;
        public int Bank;
        public string ID;

        public string EditUnit;
        public string EditConverter;

        /// <summary>
        /// With this constructor EditUnit and EditConverter stay null.
        /// </summary>
        public MonitoringResetInfo(int address, int bank, string id)
        {
            Address = address;
            Bank = bank;
            ID = id;
        }

        public MonitoringResetInfo(int address, int bank, string iD, string editUnit, string editConverter) : this(address, bank, iD)
        {
            EditUnit = editUnit;
            EditConverter = editConverter;
        }
    }

    /// <summary>
    /// DTO class for Monitoring entries
    /// </summary>
    public class MonitoringEntryClass
    {
        /// <summary>
        /// Stores every argument as given, without checks; null values and shared ResetInfo objects
        /// are kept as they are.
        /// </summary>
        public MonitoringEntryClass(int instance, string name, string value, string unit, bool isResettable, bool isEditable, MonitoringResetInfo resetInfo)
        {
            Instance = instance;
            Name = name;
            Value = value;
            Unit = unit;
            IsResettable = isResettable;
            IsEditable = isEditable;
            ResetInfo = resetInfo;
        }
                
        public int Instance { get; set; }

        /// <summary>
        /// Entry name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Entry value
        /// </summary>
        public string Value { get; set; }

        public string Unit { get; set; }

        /// <summary>
        /// Can the entry be resetted?
        /// </summary>
        public bool IsResettable { get; set; }

        /// <summary>
        /// Reset information
        /// </summary>
        public MonitoringResetInfo ResetInfo { get; set; }

        /// <summary>
        /// Can the entry be Edited?
        /// </summary>
        public bool IsEditable { get; set; }
    }
    /// <summary>
    /// Class providing all values for monitoring tables
    /// </summary>
    public class MonitoringTableLine
    {
        public string Cluster { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public bool IsResettable { get; set; }
        public bool IsEditable { get; set; }
        public MonitoringResetInfo ResetInfo { get; set; }

        /// <summary>
        /// Holds the same values as MonitoringEntryClass, with Cluster in place of Instance, so one
        /// group entry can become one flat table row.
        /// </summary>
        public MonitoringTableLine(string cluster, string name, string value, string unit, bool isResettable, bool isEditable, MonitoringResetInfo resetInfo)
        {
            Cluster = cluster;
            Name = name;
            Value = value;
            Unit = unit;
            IsResettable = isResettable;
            ResetInfo = resetInfo;
            IsEditable = isEditable;
        }
    }
}
