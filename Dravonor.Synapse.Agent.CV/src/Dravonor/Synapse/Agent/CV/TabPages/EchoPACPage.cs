/*
 * A settings tab page for one plug-in instance that edits an application path and a single-digit
 * monitor number. Initialize creates the controls and loads both values from the current user's
 * plug-in registry key, or else from the instance settings object; InitializeLocal then sets the
 * translated captions on those controls. The fields originalPath and originalMonitor are the
 * baseline that IsDirty, CanSave and Save compare the boxes with. Save writes changed values,
 * copies a changed monitor into settings, calls the synchronizer and asks for a restart only when
 * the path changed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Dravonor.Synapse.Agent.CV.EchoPAC;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.XAML;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;

namespace Dravonor.Synapse.Agent.CV.TabPages
{
  [PlugInContract("EchoPAC")]
  public class EchoPACPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
  {
    /// <summary>
    /// Baseline path from the last load or save, compared with Program.Text.
    /// </summary>
    private string originalPath;
    private string originalMonitor;
    private string errorMsgTitle;
    public AnalysisIntegrationInstanceSettings settings;
    /// <summary>
    /// Set only by Save when the path is written; cleared by the first read of NeedRestart.
    /// </summary>
    private bool needsRestart;
    private System.ComponentModel.IContainer components;
    private Label ProgramLabel;
    private TextBox Program;
    private Button ProgramBrowse;
    private Label MonitorLabel;
    private TextBox Monitor;

    public EchoPACPage(IAgent agent, string instanceName) : base(agent, instanceName)
    {
      // The cast assumes the synchronizer returns AnalysisIntegrationInstanceSettings for this
      // contract; these settings supply fallbacks and receive a saved monitor value.
      settings=(AnalysisIntegrationInstanceSettings)EchoPACSettingsSynchronizer.GetSettings(ContractName, instanceName);
    }

    #region IPlugInUserSettingsPage Members

    /// <summary>
    /// This hides the base Initialize with new, so a call through a base-class reference runs the
    /// base version instead.
    /// </summary>
    public new void Initialize()
    {
      InitializeComponent();

      originalPath=null;
      originalMonitor=null;
      needsRestart=false;

      // CreateSubKey opens the key or creates it, so a first load leaves empty keys behind.
      using (RegistryKey key1=Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
      {
        if (key1!=null)
        {
          using (RegistryKey key2=key1.CreateSubKey(PlugInName))
          {
            if (key2!=null)
            {
              originalPath=Program.Text=key2.GetValue("Program", "").ToString();
              originalMonitor=Monitor.Text=key2.GetValue("Monitor", "").ToString();
              key2.Close();
            }
          }

          key1.Close();
        }
      }

      // An empty registry value falls back to settings.AppPath, or to "" when that is null.
      if (string.IsNullOrEmpty(originalPath))
        originalPath=Program.Text=settings.AppPath??"";

      if (string.IsNullOrEmpty(originalMonitor))
      {
        if (string.IsNullOrEmpty(settings.Monitor))
        {
          // With no monitor anywhere, the default is "1". The baseline is set before the box, so
          // the change handler sees the page as clean.
          originalMonitor="1";
          Monitor.Text=originalMonitor;
        }
        else
          originalMonitor=Monitor.Text=settings.Monitor;
      }
    }

    public void InitializeLocal()
    {
      Text=InstanceName+" - "+Agent.I18N.Translate("EchoPACAppTitle", "GE EchoPAC:");
      ProgramLabel.Text=Agent.I18N.Translate("EchoPACProgramLabel", "Application:");
      MonitorLabel.Text=Agent.I18N.Translate("EchoPACMonitorLabel", "Monitor (1-9):");
      ProgramBrowse.Text=Agent.I18N.Translate("EchoPACBrowseButton", "Browse");
      errorMsgTitle=Agent.I18N.Translate("PlugInConfigErrorTitle", "Error");
    }


    /// <summary>
    /// Indicates if the page has changed since it was initialized.
    /// </summary>
    public bool IsDirty
    {
      get
      {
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
        // Example: a save that changes only the monitor leaves needsRestart false and IsDirty
        // false, so this returns false. A path change returns true once.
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

        // Only fields that differ from their baseline are validated, and each failure shows its
        // own message box.
        if (originalMonitor!=Monitor.Text)
        {
          if (Monitor.Text.Length==0)
          {
            Agent.MessageBox.Show(Agent.I18N.Translate("EchoPACMonitorEmpty", "EchoPAC Monitor field cannot be blank."),
              errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
            can_save=false;
          }
        }

        if (originalPath!=Program.Text)
        {
          // Exceptions from the path checks are shown, traced and turned into a refusal.
          try
          {
            if (Program.Text.Length==0)
            {
              Agent.MessageBox.Show(Agent.I18N.Translate("EchoPACProgramEmpty", "EchoPAC Application field cannot be blank."),
              errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
              can_save=false;
            }
            else if (!File.Exists(Program.Text))
            {
              Agent.MessageBox.Show(Agent.I18N.Translate("EchoPACProgramWrong", "EchoPAC Application is not accessible.  Please select an existing accessible application."),
                errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
              can_save=false;
            }
          }
          catch (Exception ex)
          {
            Agent.MessageBox.Show(Agent.I18N.Translate("EchoPACProgramError", "There was an error validating the EchoPAC Application."),
              errorMsgTitle, MessageBox.Buttons.OK, MessageBox.Icons.Critical, MessageBox.Styles.NoAutoClose);
            Trace.TraceError("Error EchoPAC Program Setting.\r\n{0}", ex);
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
      // Save does nothing when the page is clean or when validation fails.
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
              if (originalMonitor!=Monitor.Text)
              {
                key2.SetValue("Monitor", Monitor.Text, RegistryValueKind.String);
                // The in-memory settings get the new monitor only when the registry key opened.
                settings.Monitor=Monitor.Text;
              }

              if (originalPath!=Program.Text)
              {
                key2.SetValue("Program", Program.Text, RegistryValueKind.String);
                // The restart request depends on the path having been written to the registry.
                needsRestart=true;
              }

              key2.Close();
            }
          }

          key1.Close();
        }
      }

      // This is called even when no registry key could be opened.
      EchoPACSettingsSynchronizer.Update(ContractName, InstanceName);

      // Resetting the baselines leaves the page clean for later IsDirty checks.
      originalMonitor=Monitor.Text;
      originalPath=Program.Text;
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
      string default_app_name=Agent.I18N.Translate("EchoPACDefaultAppNameInBrowseFilter", "echopacstarter.exe");
      // A blank or missing path falls back to the translated default file name for the filter and
      // leaves the dialog's start folder unset.
      bool path_is_valid=!string.IsNullOrWhiteSpace(Program.Text)&&File.Exists(Program.Text);
      string filter=string.Format(Agent.I18N.Translate("EchoPACBrowseFilter", "EchoPAC Application ({0})|{0}"), path_is_valid?Path.GetFileName(Program.Text):default_app_name);

      OpenFileDialog dialog=new OpenFileDialog();
      if (path_is_valid)
      {
        dialog.InitialDirectory=Path.GetDirectoryName(Program.Text);
      }

      dialog.Filter=filter;
      dialog.FilterIndex=1;
      dialog.RestoreDirectory=true;

      // Setting Program.Text raises OnProgramTextChanged, which refreshes the dirty state.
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
        // With MaxLength 1 the box holds at most one character. Anything other than '1' to '9' is
        // cleared with a beep, although Char.IsDigit also passes non-ASCII Unicode digits. The
        // clear re-enters this handler with empty text.
        if (!Char.IsDigit(Monitor.Text[0])||Monitor.Text[0]=='0')
        {
          Monitor.Text="";
          Console.Beep();
        }
      }

      SetDirty(IsDirty);
    }

    #region Component Designer generated code

    protected override void Dispose(bool disposing)
    {
      if (disposing && components!=null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// This wires the change and click handlers and caps Monitor at one character; Initialize calls
    /// it before loading any values.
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
      // EchoPACPage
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
