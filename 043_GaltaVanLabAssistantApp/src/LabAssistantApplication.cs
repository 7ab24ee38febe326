/*
 * Runs the application through its SingletonApplicationContext base. Main first sets the UI look
 * and initialises logging, then runs the context. On initial startup the context parses the
 * arguments, creates shared resources, hands login handling to a login tracker and starts a
 * LocalServiceManager. Later startup arguments go to the same tracker. Shutdown stops and disposes
 * the manager before the base shutdown runs.
 */
using System;
using System.Windows.Forms;
using GaltaVan.Diagnostics;
using GaltaVan.ApplicationFramework;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.AppBase;
using System.Diagnostics;
using GaltaVan.LabAssistant.UI.Extensions;

namespace GaltaVan.LabAssistant.App
{
  /// <summary>
  /// Application class for the new LabAssistant application.
  /// </summary>
  public class LabAssistantApplication : SingletonApplicationContext
  {
    private static readonly IDetailedLogger dbgLogger =
      LoggerManager.GetLogger(typeof(LabAssistantApplication));

    /// <summary>
    /// Set in OnInitialStartup and cleared in OnShutdown, so it is null before the first startup
    /// and after shutdown.
    /// </summary>
    private LocalServiceManager localServiceManager;

    [STAThread]
    public static void Main(string[] args)
    {
      Application.EnableVisualStyles ();

      DevExpress.LookAndFeel.UserLookAndFeel.Default.UseDefaultLookAndFeel = false;
      DevExpress.LookAndFeel.UserLookAndFeel.Default.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Style3D;
      DevExpress.LookAndFeel.UserLookAndFeel.Default.UseWindowsXPTheme = true;

      LoggerManager.Init();

      dbgLogger.Info("Starting singleton context.");

      // With a debugger attached the call is not wrapped, so an exception reaches the debugger
      // instead of the exception manager.
      if (Debugger.IsAttached)
      {
        Run(args, typeof(LabAssistantApplication), 
          @"GaltaVan\LabAssistant");
      }
      else
      {
        try
        {
          Run( args, typeof(LabAssistantApplication), 
            @"GaltaVan\LabAssistant");
        }
        catch (Exception ex)
        {
          // Process any exception not caught...
          ExceptionManager.UnexpectedException(ex);
        }
      }

      // Reached once Run returns or, without a debugger, after the catch has handled an exception.
      LabAssistantBase.StartProcessKiller ();
    }

    private LabAssistantApplication()
    {
    }

    protected override void OnInitialStartup( StartupArgumentsEventArgs e )
    {
      base.OnInitialStartup( e );

      // Converting to array of strings...
      string[] args = new string[e.Arguments.Count];
      // The argument collection is copied into a plain array because GetApplicationArguments takes
      // string[].
      e.Arguments.CopyTo( args, 0 );

      LabAssistantBase.GetApplicationArguments( args );

      LabAssistantDomainSharedResources sharedResources =
        LabAssistantBase.CreateDomainSharedResources("AdapRedCln");

      // The tracker has to be installed here because Current is used on the next line and in
      // OnStartupArguments.
      DomainLoginTracker.Init(new LabAssistantLoginTracker());

      DomainLoginTracker.Current.OnInitialStartup(e, sharedResources);

      localServiceManager = new LocalServiceManager();
      localServiceManager.Start();
    }

    protected override void OnStartupArguments( StartupArgumentsEventArgs e )
    {
      base.OnStartupArguments( e );

      DomainLoginTracker.Current.OnStartupArguments( e );
    }

    protected override void OnShutdown(EventArgs e)
    {
      // The null check turns a repeated shutdown, or one without an initial startup, into a no-op
      // for the manager.
      if (localServiceManager != null)
      {
        localServiceManager.Stop();
        localServiceManager.Dispose();
        localServiceManager = null;
      }
      base.OnShutdown(e);
    }



  }
}
