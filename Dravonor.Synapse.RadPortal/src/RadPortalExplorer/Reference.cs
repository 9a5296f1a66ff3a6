namespace Dravonor.Synapse.RadPortal.RadPortalExplorer {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class AuthHeader : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int systemIDField;
        
        private string accessCodeField;
        
        private string usernameField;
        
        private string passwordField;
        
        private System.Xml.XmlAttribute[] anyAttrField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int SystemID {
            get {
                return this.systemIDField;
            }
            set {
                this.systemIDField = value;
                this.RaisePropertyChanged("SystemID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string AccessCode {
            get {
                return this.accessCodeField;
            }
            set {
                this.accessCodeField = value;
                this.RaisePropertyChanged("AccessCode");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Username {
            get {
                return this.usernameField;
            }
            set {
                this.usernameField = value;
                this.RaisePropertyChanged("Username");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
                this.RaisePropertyChanged("Password");
            }
        }
        
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
                this.RaisePropertyChanged("AnyAttr");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class AgeRange : object, System.ComponentModel.INotifyPropertyChanged {
        
        private AgeUnit unitField;
        
        private int fromField;
        
        private int toField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public AgeUnit Unit {
            get {
                return this.unitField;
            }
            set {
                this.unitField = value;
                this.RaisePropertyChanged("Unit");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public int From {
            get {
                return this.fromField;
            }
            set {
                this.fromField = value;
                this.RaisePropertyChanged("From");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int To {
            get {
                return this.toField;
            }
            set {
                this.toField = value;
                this.RaisePropertyChanged("To");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TimeFrame : object, System.ComponentModel.INotifyPropertyChanged {
        
        private TimePeriod periodField;
        
        private System.DateTime fromField;
        
        private System.DateTime toField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public TimePeriod Period {
            get {
                return this.periodField;
            }
            set {
                this.periodField = value;
                this.RaisePropertyChanged("Period");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public System.DateTime From {
            get {
                return this.fromField;
            }
            set {
                this.fromField = value;
                this.RaisePropertyChanged("From");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public System.DateTime To {
            get {
                return this.toField;
            }
            set {
                this.toField = value;
                this.RaisePropertyChanged("To");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class OrderDataEx : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int orderIDField;
        
        private int visitIDField;
        
        private int reportIDField;
        
        private int patientIDField;
        
        private int siteIDField;
        
        private string siteField;
        
        private string locationField;
        
        private string accessionField;
        
        private System.DateTime orderDateField;
        
        private string proceduresField;
        
        private string procedureDescField;
        
        private OrderStatus orderStatusField;
        
        private string providerPhysicianField;
        
        private int priorityField;
        
        private bool lockedField;
        
        private System.DateTime tATDeadlineField;
        
        private string placerField1Field;
        
        private string placerField2Field;
        
        private string fillerField1Field;
        
        private string fillerField2Field;
        
        private string patientLastNameField;
        
        private string patientMiddleNameField;
        
        private string patientFirstNameField;
        
        private string patientMRNField;
        
        private string patientDeptNumberField;
        
        private string patientMPIField;
        
        private PatientClass patientClassField;
        
        private Gender patientGenderField;
        
        private int patientAgeInDaysField;
        
        private System.DateTime patientDOBField;
        
        private ReportStatus reportStatusField;
        
        private string signerLastNameField;
        
        private string signerMiddleNameField;
        
        private string signerFirstNameField;
        
        private string dictatorLastNameField;
        
        private string dictatorMiddleNameField;
        
        private string dictatorFirstNameField;
        
        private string editorLastNameField;
        
        private string editorMiddleNameField;
        
        private string editorFirstNameField;
        
        private bool isAddendumField;
        
        private System.DateTime reportLastModifiedDateField;
        
        private System.DateTime reportLastSignDateField;
        
        private System.DateTime reportLastPrelimDateField;
        
        private System.DateTime reportLastCorrectedDateField;
        
        private TransferStatus reportTransferStatusField;
        
        private bool isFinalExportedField;
        
        private bool isImportedField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int OrderID {
            get {
                return this.orderIDField;
            }
            set {
                this.orderIDField = value;
                this.RaisePropertyChanged("OrderID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public int VisitID {
            get {
                return this.visitIDField;
            }
            set {
                this.visitIDField = value;
                this.RaisePropertyChanged("VisitID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int ReportID {
            get {
                return this.reportIDField;
            }
            set {
                this.reportIDField = value;
                this.RaisePropertyChanged("ReportID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public int PatientID {
            get {
                return this.patientIDField;
            }
            set {
                this.patientIDField = value;
                this.RaisePropertyChanged("PatientID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public int SiteID {
            get {
                return this.siteIDField;
            }
            set {
                this.siteIDField = value;
                this.RaisePropertyChanged("SiteID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string Site {
            get {
                return this.siteField;
            }
            set {
                this.siteField = value;
                this.RaisePropertyChanged("Site");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string Location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
                this.RaisePropertyChanged("Location");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string Accession {
            get {
                return this.accessionField;
            }
            set {
                this.accessionField = value;
                this.RaisePropertyChanged("Accession");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public System.DateTime OrderDate {
            get {
                return this.orderDateField;
            }
            set {
                this.orderDateField = value;
                this.RaisePropertyChanged("OrderDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public string Procedures {
            get {
                return this.proceduresField;
            }
            set {
                this.proceduresField = value;
                this.RaisePropertyChanged("Procedures");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public string ProcedureDesc {
            get {
                return this.procedureDescField;
            }
            set {
                this.procedureDescField = value;
                this.RaisePropertyChanged("ProcedureDesc");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public OrderStatus OrderStatus {
            get {
                return this.orderStatusField;
            }
            set {
                this.orderStatusField = value;
                this.RaisePropertyChanged("OrderStatus");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=12)]
        public string ProviderPhysician {
            get {
                return this.providerPhysicianField;
            }
            set {
                this.providerPhysicianField = value;
                this.RaisePropertyChanged("ProviderPhysician");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=13)]
        public int Priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
                this.RaisePropertyChanged("Priority");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=14)]
        public bool Locked {
            get {
                return this.lockedField;
            }
            set {
                this.lockedField = value;
                this.RaisePropertyChanged("Locked");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=15)]
        public System.DateTime TATDeadline {
            get {
                return this.tATDeadlineField;
            }
            set {
                this.tATDeadlineField = value;
                this.RaisePropertyChanged("TATDeadline");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=16)]
        public string PlacerField1 {
            get {
                return this.placerField1Field;
            }
            set {
                this.placerField1Field = value;
                this.RaisePropertyChanged("PlacerField1");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=17)]
        public string PlacerField2 {
            get {
                return this.placerField2Field;
            }
            set {
                this.placerField2Field = value;
                this.RaisePropertyChanged("PlacerField2");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=18)]
        public string FillerField1 {
            get {
                return this.fillerField1Field;
            }
            set {
                this.fillerField1Field = value;
                this.RaisePropertyChanged("FillerField1");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=19)]
        public string FillerField2 {
            get {
                return this.fillerField2Field;
            }
            set {
                this.fillerField2Field = value;
                this.RaisePropertyChanged("FillerField2");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=20)]
        public string PatientLastName {
            get {
                return this.patientLastNameField;
            }
            set {
                this.patientLastNameField = value;
                this.RaisePropertyChanged("PatientLastName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=21)]
        public string PatientMiddleName {
            get {
                return this.patientMiddleNameField;
            }
            set {
                this.patientMiddleNameField = value;
                this.RaisePropertyChanged("PatientMiddleName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=22)]
        public string PatientFirstName {
            get {
                return this.patientFirstNameField;
            }
            set {
                this.patientFirstNameField = value;
                this.RaisePropertyChanged("PatientFirstName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=23)]
        public string PatientMRN {
            get {
                return this.patientMRNField;
            }
            set {
                this.patientMRNField = value;
                this.RaisePropertyChanged("PatientMRN");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=24)]
        public string PatientDeptNumber {
            get {
                return this.patientDeptNumberField;
            }
            set {
                this.patientDeptNumberField = value;
                this.RaisePropertyChanged("PatientDeptNumber");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=25)]
        public string PatientMPI {
            get {
                return this.patientMPIField;
            }
            set {
                this.patientMPIField = value;
                this.RaisePropertyChanged("PatientMPI");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=26)]
        public PatientClass PatientClass {
            get {
                return this.patientClassField;
            }
            set {
                this.patientClassField = value;
                this.RaisePropertyChanged("PatientClass");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=27)]
        public Gender PatientGender {
            get {
                return this.patientGenderField;
            }
            set {
                this.patientGenderField = value;
                this.RaisePropertyChanged("PatientGender");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=28)]
        public int PatientAgeInDays {
            get {
                return this.patientAgeInDaysField;
            }
            set {
                this.patientAgeInDaysField = value;
                this.RaisePropertyChanged("PatientAgeInDays");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=29)]
        public System.DateTime PatientDOB {
            get {
                return this.patientDOBField;
            }
            set {
                this.patientDOBField = value;
                this.RaisePropertyChanged("PatientDOB");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=30)]
        public ReportStatus ReportStatus {
            get {
                return this.reportStatusField;
            }
            set {
                this.reportStatusField = value;
                this.RaisePropertyChanged("ReportStatus");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=31)]
        public string SignerLastName {
            get {
                return this.signerLastNameField;
            }
            set {
                this.signerLastNameField = value;
                this.RaisePropertyChanged("SignerLastName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=32)]
        public string SignerMiddleName {
            get {
                return this.signerMiddleNameField;
            }
            set {
                this.signerMiddleNameField = value;
                this.RaisePropertyChanged("SignerMiddleName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=33)]
        public string SignerFirstName {
            get {
                return this.signerFirstNameField;
            }
            set {
                this.signerFirstNameField = value;
                this.RaisePropertyChanged("SignerFirstName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=34)]
        public string DictatorLastName {
            get {
                return this.dictatorLastNameField;
            }
            set {
                this.dictatorLastNameField = value;
                this.RaisePropertyChanged("DictatorLastName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=35)]
        public string DictatorMiddleName {
            get {
                return this.dictatorMiddleNameField;
            }
            set {
                this.dictatorMiddleNameField = value;
                this.RaisePropertyChanged("DictatorMiddleName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=36)]
        public string DictatorFirstName {
            get {
                return this.dictatorFirstNameField;
            }
            set {
                this.dictatorFirstNameField = value;
                this.RaisePropertyChanged("DictatorFirstName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=37)]
        public string EditorLastName {
            get {
                return this.editorLastNameField;
            }
            set {
                this.editorLastNameField = value;
                this.RaisePropertyChanged("EditorLastName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=38)]
        public string EditorMiddleName {
            get {
                return this.editorMiddleNameField;
            }
            set {
                this.editorMiddleNameField = value;
                this.RaisePropertyChanged("EditorMiddleName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=39)]
        public string EditorFirstName {
            get {
                return this.editorFirstNameField;
            }
            set {
                this.editorFirstNameField = value;
                this.RaisePropertyChanged("EditorFirstName");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=40)]
        public bool IsAddendum {
            get {
                return this.isAddendumField;
            }
            set {
                this.isAddendumField = value;
                this.RaisePropertyChanged("IsAddendum");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=41)]
        public System.DateTime ReportLastModifiedDate {
            get {
                return this.reportLastModifiedDateField;
            }
            set {
                this.reportLastModifiedDateField = value;
                this.RaisePropertyChanged("ReportLastModifiedDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=42)]
        public System.DateTime ReportLastSignDate {
            get {
                return this.reportLastSignDateField;
            }
            set {
                this.reportLastSignDateField = value;
                this.RaisePropertyChanged("ReportLastSignDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=43)]
        public System.DateTime ReportLastPrelimDate {
            get {
                return this.reportLastPrelimDateField;
            }
            set {
                this.reportLastPrelimDateField = value;
                this.RaisePropertyChanged("ReportLastPrelimDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=44)]
        public System.DateTime ReportLastCorrectedDate {
            get {
                return this.reportLastCorrectedDateField;
            }
            set {
                this.reportLastCorrectedDateField = value;
                this.RaisePropertyChanged("ReportLastCorrectedDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=45)]
        public TransferStatus ReportTransferStatus {
            get {
                return this.reportTransferStatusField;
            }
            set {
                this.reportTransferStatusField = value;
                this.RaisePropertyChanged("ReportTransferStatus");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=46)]
        public bool IsFinalExported {
            get {
                return this.isFinalExportedField;
            }
            set {
                this.isFinalExportedField = value;
                this.RaisePropertyChanged("IsFinalExported");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=47)]
        public bool IsImported {
            get {
                return this.isImportedField;
            }
            set {
                this.isImportedField = value;
                this.RaisePropertyChanged("IsImported");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class OrderData : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int orderIDField;
        
        private int reportIDField;
        
        private string accessionField;
        
        private string siteField;
        
        private System.DateTime orderDateField;
        
        private string proceduresField;
        
        private string statusField;
        
        private string patientField;
        
        private string signerField;
        
        private string dictatorField;
        
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int OrderID {
            get {
                return this.orderIDField;
            }
            set {
                this.orderIDField = value;
                this.RaisePropertyChanged("OrderID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public int ReportID {
            get {
                return this.reportIDField;
            }
            set {
                this.reportIDField = value;
                this.RaisePropertyChanged("ReportID");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Accession {
            get {
                return this.accessionField;
            }
            set {
                this.accessionField = value;
                this.RaisePropertyChanged("Accession");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Site {
            get {
                return this.siteField;
            }
            set {
                this.siteField = value;
                this.RaisePropertyChanged("Site");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public System.DateTime OrderDate {
            get {
                return this.orderDateField;
            }
            set {
                this.orderDateField = value;
                this.RaisePropertyChanged("OrderDate");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public string Procedures {
            get {
                return this.proceduresField;
            }
            set {
                this.proceduresField = value;
                this.RaisePropertyChanged("Procedures");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
                this.RaisePropertyChanged("Status");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string Patient {
            get {
                return this.patientField;
            }
            set {
                this.patientField = value;
                this.RaisePropertyChanged("Patient");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string Signer {
            get {
                return this.signerField;
            }
            set {
                this.signerField = value;
                this.RaisePropertyChanged("Signer");
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public string Dictator {
            get {
                return this.dictatorField;
            }
            set {
                this.dictatorField = value;
                this.RaisePropertyChanged("Dictator");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByAccession", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public partial class SearchByAccessionRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string accessions;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByAccessionRequest() {
        }
        
        public SearchByAccessionRequest(AuthHeader AuthHeader, string site, string accessions, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.accessions = accessions;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByAccessionResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public partial class SearchByAccessionResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderData[] SearchByAccessionResult;
        
        public SearchByAccessionResponse() {
        }
        
        public SearchByAccessionResponse(OrderData[] SearchByAccessionResult) {
            this.SearchByAccessionResult = SearchByAccessionResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByAccessionEx", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public partial class SearchByAccessionExRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string accessions;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByAccessionExRequest() {
        }
        
        public SearchByAccessionExRequest(AuthHeader AuthHeader, string site, string accessions, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.accessions = accessions;
            this.sort = sort;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByAccessionExResponse", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public partial class SearchByAccessionExResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public OrderDataEx[] SearchByAccessionExResult;
        
        public SearchByAccessionExResponse() {
        }
        
        public SearchByAccessionExResponse(OrderDataEx[] SearchByAccessionExResult) {
            this.SearchByAccessionExResult = SearchByAccessionExResult;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="SearchByPatientIdentifier", WrapperNamespace="http://nuance.com/commissure/webservices/explorer/2010/06", IsWrapped=true)]
    public partial class SearchByPatientIdentifierRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06")]
        public AuthHeader AuthHeader;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=0)]
        public string site;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=1)]
        public string identifier;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://nuance.com/commissure/webservices/explorer/2010/06", Order=2)]
        public string sort;
        
        public SearchByPatientIdentifierRequest() {
        }
        
        public SearchByPatientIdentifierRequest(AuthHeader AuthHeader, string site, string identifier, string sort) {
            this.AuthHeader = AuthHeader;
            this.site = site;
            this.identifier = identifier;
            this.sort = sort;
        }
    }
}
