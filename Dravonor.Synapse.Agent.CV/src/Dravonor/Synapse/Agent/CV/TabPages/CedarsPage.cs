/*
 * A settings tab page for one plug-in instance that edits an application path and a monitor
 * number. Initialize builds the controls, then loads both values from the current user's plug-in
 * registry key, falling back to the instance settings. InitializeLocal sets the translated
 * captions, so it needs the controls that Initialize creates. The fields originalPath and
 * originalMonitor hold the last loaded or saved values; IsDirty, CanSave and Save all compare the
 * text boxes against them. Save writes only the changed values, calls the synchronizer and sets
 * needsRestart, which NeedRestart reports once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Dravonor.Synapse.Agent.CV.Cedars;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.XAML;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;

namespace Dravonor.Synapse.Agent.CV.TabPages
{
  [PlugInContract("Cedars")]
  public class CedarsPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
  {
    /// <summary>
    /// Baseline for the Program box, set on load and after each save; a mismatch with Program.Text
    /// marks the page dirty and selects the value to validate and write.
    /// </summary>
    private string originalPath;
    private string originalMonitor;
    private string errorMsgTitle;
    public AnalysisIntegrationInstanceSettings settings;
    /// <summary>
    /// Set by Save and cleared on the first read of NeedRestart, so one restart request is reported
    /// per save.
    /// </summary>
    private bool needsRestart;
    private System.ComponentModel.IContainer components;
    private Label ProgramLabel;
    private TextBox Program;
    private Button ProgramBrowse;
    private Label MonitorLabel;
    private TextBox Monitor;

    public CedarsPage(IAgent agent, string instanceName) : base(agent, instanceName)
    {
      // These instance settings give the fallback path and monitor when the registry has none.
      settings=(AnalysisIntegrationInstanceSettings)CedarsSettingsSynchronizer.GetSettings(ContractName, instanceName);
    }

    #region IPlugInUserSettingsPage Members

    /// <summary>
    /// The new modifier hides the base class's Initialize, so a call through a base-class reference
    /// runs the base version instead.
    /// </summary>
    public new void Initialize()
    {
      InitializeComponent();

      originalPath=null;
      originalMonitor=null;
      needsRestart=false;

      // CreateSubKey opens the key or creates it, so loading also creates empty keys on first use.
      using (RegistryKey key1=Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
      {
        if (key1!=null)
        {
          using (RegistryKey key2=key1.CreateSubKey(PlugInName))
          {
            if (key2!=null)
            {
              // Missing values read as "", which leaves the baseline empty and triggers the
              // fallbacks below.
              originalPath=Program.Text=key2.GetValue("Program", "").ToString();
              originalMonitor=Monitor.Text=key2.GetValue("Monitor", "").ToString();
              key2.Close();
            }
          }

          key1.Close();
        }
      }

      // Example: an empty registry value and a null settings.AppPath leave both the box and the
      // baseline as "".
      if (string.IsNullOrEmpty(originalPath))
        originalPath=Program.Text=settings.AppPath??"";

      if (string.IsNullOrEmpty(originalMonitor))
      {
        if (string.IsNullOrEmpty(settings.Monitor))
        {
          // The baseline is assigned before the box, so the TextChanged handler sees no difference
          // and the page stays clean.
          originalMonitor="1";
          Monitor.Text=originalMonitor;
        }
        else
          originalMonitor=Monitor.Text=settings.Monitor;
      }
    }

    public void InitializeLocal()
    {
      Text=InstanceName+" - "+Agent.I18N.Translate("CedarsAppTitle", "Cedars-Sinai CardiacSuite");
      ProgramLabel.Text=Agent.I18N.Translate("CedarsProgramLabel", "Application:");
      MonitorLabel.Text=Agent.I18N.Translate("CedarsMonitorLabel", "Monitor (1-9):");
      ProgramBrowse.Text=Agent.I18N.Translate("CedarsBrowseButton", "Browse");
      errorMsgTitle=Agent.I18N.Translate("PlugInConfigErrorTitle", "Error");
    }


    /// <summary>
    /// Indicates if the page has changed since it was initialized.
    /// </summary>
    public bool IsDirty
    {
      get
      {
        // This is an exact, case-sensitive comparison, so retyping the original value clears the
        // dirty state.
        if (originalMonitor==Monitor.Text && originalPath==Program.Text)
          return false;

        return true;
      }
    }

    /// <summary>
    /// Indicates if the plug-in needs to restart.
    /// </summary>
    public bool NeedRestart
    {
      get
      {
        // Reading has a side effect: after a save, the first read returns true and a second read
        // returns false unless the page is dirty again.
        if (IsDirty || needsRestart)
        {
          needsRestart=false;
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Indicates if the current settings can be saved.
    /// </summary>
    public bool CanSave
    {
      get
      {
        bool can_save=true;

        // Only changed fields are checked, and each failing field shows its own message box, so
        // one call can show two.
        if (originalMonitor!=Monitor.Text)
        {
          if (Monitor.Text.Length==0)
          {
            Agent.MessageBox.Show(Agent.I18N.Translate("CedarsMonitorEmpty", "The Cedars-Sinai CardiacSuite Monitor field cannot be blank."),
              errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
            can_save=false;
          }
        }

        if (originalPath!=Program.Text)
        {
          try
          {
            // An empty path is rejected before the existence check. Any exception during
            // validation is shown to the user and logged through Trace, and the save is refused.
            if (Program.Text.Length==0)
            {
              Agent.MessageBox.Show(Agent.I18N.Translate("CedarsProgramEmpty", "The Cedars-Sinai CardiacSuite Application field cannot be blank."),
                errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
              can_save=false;
            }
            else if (!File.Exists(Program.Text))
            {
              Agent.MessageBox.Show(Agent.I18N.Translate("CedarsProgramWrong", "The Cedars-Sinai CardiacSuite Application is not accessible.  Please select an existing accessible application."),
                errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
              can_save=false;
            }
          }
          catch (Exception ex)
          {
            Agent.MessageBox.Show(Agent.I18N.Translate("CedarsProgramError", "There was an error validating the Cedars-Sinai CardiacSuite Application."),
              errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
            Trace.TraceError("Error Cedars-Sinai CardiacSuite Program Setting.\r\n{0}", ex);
            can_save=false;
          }
        }

        return can_save;
      }
    }

    /// <summary>
    /// Save any changes to this page.
    /// </summary>
    public void Save()
    {
      // Save does nothing when nothing changed, or when CanSave refuses, possibly after showing
      // message boxes.
      if (!IsDirty)
        return;

      if (!CanSave)
        return;

      using (RegistryKey key1=Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
      {
        if (key1!=null)
        {
          using (RegistryKey key2=key1.CreateSubKey(PlugInName))
          {
            if (key2!=null)
            {
              // Only changed values are written, as REG_SZ strings.
              if (originalMonitor!=Monitor.Text)
              {
                key2.SetValue("Monitor", Monitor.Text, RegistryValueKind.String);
              }

              if (originalPath!=Program.Text)
              {
                key2.SetValue("Program", Program.Text, RegistryValueKind.String);
              }

              key2.Close();
            }
          }

          key1.Close();
        }
      }

      // This runs even when the registry keys could not be opened.
      CedarsSettingsSynchronizer.Update(ContractName, InstanceName);

      // Resetting the baselines makes IsDirty false, and setting needsRestart makes the next
      // NeedRestart read return true anyway.
      originalMonitor=Monitor.Text;
      originalPath=Program.Text;
      needsRestart=true;
    }

    event DirtyEventHandler IPlugInUserSettingsPage.Dirty
    {
      add { base.Dirty+=value; }
      remove { base.Dirty-=value; }
    }

    TabPage IPlugInUserSettingsPage.Page
    {
      get { return Page; }
    }

    string IPlugInUserSettingsPage.PlugInName
    {
      get { return PlugInName; }
    }

    #endregion

    private void OnBrosweClicked(object sender, EventArgs e)
    {
      // Example: if Program.Text names an existing file such as C:\x\qxs.exe, the default filter
      // pattern becomes "Cedars-Sinai CardiacSuite Application (qxs.exe)|qxs.exe" and the dialog
      // opens in C:\x. Otherwise the translated default name is used and no start folder is set.
      string default_app_name=Agent.I18N.Translate("CedarsDefaultAppNameInBrowseFilter", "qxs.exe");
      bool path_is_valid=!string.IsNullOrWhiteSpace(Program.Text)&&File.Exists(Program.Text);
      string filter=string.Format(Agent.I18N.Translate("CedarsBrowseFilter", "Cedars-Sinai CardiacSuite Application ({0})|{0}"), path_is_valid?Path.GetFileName(Program.Text):default_app_name);

      OpenFileDialog dialog=new OpenFileDialog();

      if (path_is_valid)
      {
        dialog.InitialDirectory=Path.GetDirectoryName(Program.Text);
      }

      dialog.Filter=filter;
      dialog.FilterIndex=1;
      dialog.RestoreDirectory=true;

      // Assigning the chosen file fires OnProgramTextChanged, which updates the dirty state.
      if (dialog.ShowDialog()==DialogResult.OK)
        Program.Text=dialog.FileName;
    }

    private void OnProgramTextChanged(object sender, EventArgs e)
    {
      SetDirty(IsDirty);
    }

    private void OnMonitorTextChanged(object sender, EventArgs e)
    {
      if (Monitor.Text.Length>0)
      {
        // MaxLength is 1, so only the first character needs checking. Anything that is not a
        // digit, or is '0', is cleared with a beep. Clearing the box fires this handler again with
        // empty text. Char.IsDigit also accepts non-ASCII Unicode decimal digits.
        if (!Char.IsDigit(Monitor.Text[0])||Monitor.Text[0]=='0')
        {
          Monitor.Text="";
          Console.Beep();
        }
      }

      SetDirty(IsDirty);
    }

    #region Component Designer generated code

    /// <summary>
    /// The components container is disposed only on an explicit dispose, never from a finalizer
    /// path.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components!=null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// The TextChanged and Click handlers are wired here, so the value loading in Initialize
    /// already raises change events.
    /// </summary>
    private void InitializeComponent()
    {
      ProgramLabel=new Label();
      Program=new TextBox();
      ProgramBrowse=new Button();
      MonitorLabel=new Label();
      Monitor=new TextBox();
      SuspendLayout();
      //
      // ProgramLabel
      //
      ProgramLabel.AutoSize=true;
      ProgramLabel.Location=new Point(0, 25);
      ProgramLabel.Name="ProgramLabel";
      ProgramLabel.Size=new Size(150, 13);
      ProgramLabel.TabIndex=0;
      ProgramLabel.Text="ImageCom Application";
      //
      // Program
      //
      Program.Location=new Point(260, 20);
      Program.Name="Program";
      Program.Size=new Size(600, 24);
      Program.TabIndex=0;
      Program.TextChanged+=new EventHandler(OnProgramTextChanged);
      //
      // ProgramBrowse
      //
      ProgramBrowse.AutoSize=true;
      ProgramBrowse.Location=new Point(865, 15);
      ProgramBrowse.Name="ProgramBrowse";
      ProgramBrowse.Size=new Size(85, 26);
      ProgramBrowse.TabIndex=0;
      ProgramBrowse.Text="Browse";
      ProgramBrowse.UseVisualStyleBackColor=true;
      ProgramBrowse.Click+=new EventHandler(OnBrosweClicked);
      //
      // MonitorLabel
      //
      MonitorLabel.AutoSize=true;
      MonitorLabel.Location=new Point(0, 70);
      MonitorLabel.Name="MonitorLabel";
      MonitorLabel.Size=new Size(42, 13);
      MonitorLabel.TabIndex=0;
      MonitorLabel.Text="Monitor";
      //
      // Monitor
      //
      Monitor.Location=new Point(260, 65);
      Monitor.MaxLength=1;
      Monitor.Name="Monitor";
      Monitor.Size=new Size(100, 24);
      Monitor.TabIndex=0;
      Monitor.TextChanged+=new EventHandler(OnMonitorTextChanged);
      //
      // CedarsPage
      //
      Controls.Add(ProgramLabel);
      Controls.Add(Program);
      Controls.Add(ProgramBrowse);
      Controls.Add(MonitorLabel);
      Controls.Add(Monitor);
      ResumeLayout(false);
      PerformLayout();
    }

    #endregion
  }
}
