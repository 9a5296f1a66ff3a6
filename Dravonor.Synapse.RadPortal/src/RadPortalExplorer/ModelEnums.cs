namespace Dravonor.Synapse.RadPortal.RadPortalExplorer
{
    using System;
    using System.CodeDom.Compiler;
    using System.Xml.Serialization;

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum BrowseTransferStatus
    {
        All,
        Exceptional,
        NotReady,
        Ready,
        Sent,
        Rejected,
        Failed,
        Held,
        Queued,
        ForceSend
    }

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum BrowseReportStatus
    {
        All,
        WetRead,
        Draft,
        PendingCorrection,
        Corrected,
        CorrectionRejected,
        PendingSignature,
        SignRejected,
        Final,
        NonFinal,
        Addended,
        Rejected,
        Reported,
        Unreported
    }

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum BrowseOrderStatus
    {
        All,
        Scheduled,
        Completed,
        Temporary,
        Cancelled,
        DictatedExt,
        Entered
    }

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum BrowsePatientClass
    {
        All,
        Inpatient,
        Outpatient,
        PreAdmit,
        Emergency,
        RecurringPatient,
        Obstetrics
    }

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum BrowseLocking
    {
        All,
        Locked,
        Unlocked,
        Assigned,
        Unassigned,
        LockedOrAssigned,
        UnlockedAndUnassigned
    }

    [Serializable]
    [GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [XmlTypeAttribute(Namespace = "http://nuance.com/commissure/webservices/explorer/2010/06")]
    public enum AgeUnit
    {
        Days,

        Weeks,

        Months,

        Years
    }
}
