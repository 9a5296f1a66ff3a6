/*
 * Defines the plain data shapes the plug-in passes around: clinical-context key/value pairs and
 * their get and set requests, study and window identifiers, plug-in settings and status records,
 * and close or invoke payloads. The classes hold no behaviour beyond constructors. Several of
 * these constructors fill defaults, such as empty strings or false flags. Request-style objects
 * stamp themselves with a fresh GUID text identifier each time one is constructed.
 * SetClinicalContextData extends ClinicalContext with an operation name.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dravonor.Synapse.Agent.PlugIn.Models
{
    public class ClinicalContext
    {
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Leaves Key and Value null. The two-argument constructor sets both.
        /// </summary>
        public ClinicalContext()
        {
        }

        public ClinicalContext(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }
    }

    public class CurrentStudy
    {
        public string studyInstanceId { get; set; }
        public string dataSource { get; set; }

        public CurrentStudy()
        {
        }
    }

    public class ConnectionStateChangedEventArgs
    {
        public ConnectionState OldState { get; set; }
        public ConnectionState NewState { get; set; }

        /// <summary>
        /// Holds the state before and after a connection change. It does not derive from EventArgs.
        /// </summary>
        public ConnectionStateChangedEventArgs(ConnectionState oldState, ConnectionState newState)
        {
            this.OldState = oldState;
            this.NewState = newState;
        }
    }

    public class GetClinicalContextData
    {
        public string RequestId { get; set; }
        public List<ClinicalContext> Data { get; set; }

        public GetClinicalContextData()
        {
            // Each instance gets a new GUID string in the 36-character hyphenated form, so
            // separately built requests get different identifiers unless one is overwritten
            // through the setter.
            RequestId = Guid.NewGuid().ToString();
            // Starts as an empty list rather than null, so entries can be added straight away.
            Data = new List<ClinicalContext>();
        }
    }

    public class GetClinicalContextDataRequest
    {
        public string RequestId { get; set; }
        public string Key { get; set; }
        public GetClinicalContextDataRequest()
        {
            RequestId = Guid.NewGuid().ToString();
            Key = "";
        }
    }

    public class PlugInSettingUpdate
    {
        public IPlugInConfigurationSync PlugIn { get; set; }
        public string ContractName { get; set; }
        public string InstanceName { get; set; }

        public PlugInSettingUpdate(IPlugInConfigurationSync plugin, string contractName)
        {
            this.PlugIn = plugin;
            this.ContractName = contractName;
            // The shorter overload stores an empty instance name rather than null. InstanceName is
            // null only if null is passed to the other constructor or set later.
            this.InstanceName = "";
        }  

        public PlugInSettingUpdate(IPlugInConfigurationSync plugin, string contractName, string instanceName)
        {
            this.PlugIn = plugin;
            this.ContractName = contractName;
            this.InstanceName = instanceName;
        }
    }

    public class SecureImpersonationData
    {
        public string name { get; set; }
        public string user { get; set; }

        public SecureImpersonationData()
        {
        }
    }

    public class SetClinicalContextData : ClinicalContext
    {
        public string Operation { get; set; }

        public SetClinicalContextData()
        {
            // Parameterless construction marks the operation as "_Default", the same value the
            // other constructor falls back to.
            Operation = "_Default";
        }

        public SetClinicalContextData(string key, string value, string operation = null) : base(key, value)
        {
            // A null or empty operation falls back to "_Default". For example, new
            // SetClinicalContextData("k", "v", "") gives Operation "_Default", while passing "Add"
            // keeps "Add".
            this.Operation = string.IsNullOrEmpty(operation) ? "_Default" : operation;
        }
    }

    public class StudyIdentifier
    {
        public string StudyInstanceId { get; set; }
        public string DataSource { get; set; }

        public StudyIdentifier()
        {
            // Clear sets both fields to empty strings, so a default instance has no nulls. The
            // two-argument constructor stores its arguments as given, nulls included.
            Clear();
        }

        public StudyIdentifier(string studyInstanceId, string dataSource)
        {
            this.StudyInstanceId = studyInstanceId;
            this.DataSource = dataSource;
        }

        public void Clear()
        { 
            this.StudyInstanceId = string.Empty;
            this.DataSource = string.Empty;
        }
    }

    public class WindowTitle
    {
        public string Title { get; set; }
        public WindowTitleType TitleType { get; set; }
    }

    public class Discovery
    {
        public string Name { get; set; }
        public string UncPath { get; set; }
        public string HttpPath { get; set; }
        public string HttpsPath { get; set; }
        public bool IsLocalOverride { get; set; }
    }

    public class ExternalIntegrationComponentStatus
    {
        public string RequestId { get; set; }
        public string Name { get; set; }
        public string InstanceName { get; set; }
        public string Type { get; set; }
        public bool Online { get; set; }
        public bool Feedback { get; set; }
        public string Modalities { get; set; }
        public string SeriesModalities { get; set; }
        public string ProcedureCodes { get; set; }
        public bool Analysis { get; set; }

        public ExternalIntegrationComponentStatus()
        {
            // Only the feedback, analysis and modality or procedure fields get defaults.
            // RequestId, Name, InstanceName and Type stay null until set.
            Feedback = false;
            Modalities = "";
            SeriesModalities = "";
            ProcedureCodes = "";
            Analysis = false;
        }
    }

    public class ExternalIntegrationStudiesAcknowledgement
    {
        public string InstanceName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Feedback { get; set; }

        public ExternalIntegrationStudiesAcknowledgement()
        {
            // AccessionNumbers gets no default and starts null.
            Feedback = false;
        }

        public string AccessionNumbers { get; set; }
    }

    public class CloseData
    {
        public ReportClosingType ClosingType { get; set; }
        public List<StudyInfo> Studies { get; set; }
        public StudyUserInfo UserInfo { get; set; }
        public bool ReloadMode { get; set; }
    }

    /// <summary>
    /// Carries the closing type, studies, user info and reload flag inherited from CloseData,
    /// alongside its own action, target names and data text.
    /// </summary>
    public class InvokePlugInData : CloseData
    {
        public string Action { get; set; }
        public string Name { get; set; }
        public string InstanceName { get; set; }
        public string Data { get; set; }
    }

    public class MachineInfoData
    {
        public string Application { get; set; }
        public int Reference { get; set; }
    }

    public class PlugInInfo
    {   
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ContractName { get; set; }
        public string TypeDisplayName { get; set; }
        public string InstanceName { get; set; }
        public string Assembly { get; set; }
        public bool ShowInSettings { get; set; }
        public bool ExclusiveInstance { get; set; }
        public bool Dictation { get; set; }
        public bool ManualInvocation { get; set; }
        public bool AllowManualInvocation { get; set; }

        public PlugInInfo()
        {
            // TypeDisplayName is the only string left null. ShowInSettings defaults to true, while
            // the other flags default to false.
            Name = "";
            DisplayName = "";
            ContractName = "";
            InstanceName = "";
            Assembly = "";
            ShowInSettings = true;
            ExclusiveInstance = false;
            Dictation = false;
            ManualInvocation = false;
            AllowManualInvocation = false;
        }
    }
}
