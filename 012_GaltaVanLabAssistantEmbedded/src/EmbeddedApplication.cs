using System;
using System.Windows.Forms;

using GaltaVan.ApplicationFramework;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Embedded
{
  /// <summary>
  /// The embedded panel's start (LabAssistantEmbedded.exe), as LabAssistantApplication starts the
  /// client: one instance a user; its main domain is an EmbeddedDomainLoginTracker, which starts
  /// the panel's domains (EmbeddedDomainRunner, whose main window is the EmbeddedForm).
  /// </summary>
  public class EmbeddedApplication : SingletonApplicationContext
  {
    private static readonly IDetailedLogger dbgLogger =
      LoggerManager.GetLogger(typeof(EmbeddedApplication));

    [STAThread]
    public static void Main(string[] args)
    {
      Application.EnableVisualStyles();

      LoggerManager.Init();

      dbgLogger.Info("Starting singleton context.");

      try
      {
        Run(args, typeof(EmbeddedApplication), @"GaltaVan\LabAssistantEmbedded");
      }
      catch (Exception ex)
      {
        ExceptionManager.UnexpectedException(ex);
      }

      LabAssistantBase.StartProcessKiller();
    }

    private EmbeddedApplication()
    {
    }

    protected override void OnInitialStartup(StartupArgumentsEventArgs e)
    {
      base.OnInitialStartup(e);

      string[] args = e.Arguments.ToArray();
      LabAssistantBase.GetApplicationArguments(args);
      // The panel's own domain connects to the server on this machine, in the session that the
      // server keeps for its embedded panel: its status shows the instruments and experiments
      // before anyone logs in.
      LabAssistantBase.InitEmbeddedShell(args);
      SessionTracker.GlobalSessionId = LabAssistantSettings.EmbeddedSessionId;

      LabAssistantDomainSharedResources sharedResources =
        LabAssistantBase.CreateDomainSharedResources("AdapRedCln");

      DomainLoginTracker.Init(new EmbeddedDomainLoginTracker());

      DomainLoginTracker.Current.OnInitialStartup(e, sharedResources);
    }

    protected override void OnStartupArguments(StartupArgumentsEventArgs e)
    {
      base.OnStartupArguments(e);

      DomainLoginTracker.Current.OnStartupArguments(e);
    }
  }
}
