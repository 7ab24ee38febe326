using System;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Communication.Rpc;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ServiceInterface;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.App
{
  /// <summary>
  /// Class for managing the local LabAssistantService.
  /// </summary>
  class LocalServiceManager : IDisposable
  {
    /// <summary>
    /// Shared by every instance and created on first use through ServiceInterface.
    /// </summary>
    private static LabAssistantServiceInterface s_serviceInterface;
    /// <summary>
    /// True only when EnsureRunningDeviceAndExperimentServer reported that it started the server;
    /// Stop reads it to decide on stopping.
    /// </summary>
    private bool didStartService;
    private bool isStarted;
    private readonly object SyncRoot = new object();
    private static readonly IDetailedLogger dbgLogger =
      LoggerManager.GetLogger(typeof(LocalServiceManager));
    
    internal LocalServiceManager()
    {
    }

    private static LabAssistantServiceInterface ServiceInterface
    {
      get
      {
        if (s_serviceInterface == null)
        {
          s_serviceInterface = new ElevatingServiceInterface();
        }

        return s_serviceInterface;
      }
    }

    /// <summary>
    /// A ManageServices Int32 value in the local machine key decides: non-zero gives true, zero
    /// gives false. A missing key, a missing value or a value of another type falls back to the TAM
    /// Air variant check.
    /// </summary>
    private bool ShouldEnsureServiceIsRunning
    {
      get
      {
        using (Microsoft.Win32.RegistryKey key = LabAssistantSettings.OpenRegKeyLocalMachineLabAssistant())
        {
          if (key == null)
          {
            return LabAssistantSettings.IsVariantTAMAir;
          }
          else
          {
            object val = key.GetValue("ManageServices");
            if (val == null || !(val is Int32))
            {
              return LabAssistantSettings.IsVariantTAMAir;
            }
            else
            {
              int intVal = (int)val;
              return intVal != 0;
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns true when a router answers and is not terminating, and false when none answers or
    /// any call throws. While the router reports that it is terminating, this polls once a second
    /// and shows a wait message from the first wait on. After the 30th wait it asks the service
    /// interface to terminate the server, then keeps polling.
    /// </summary>
    private bool CheckIsRouterRunning()
    {
      LengthyOperation operation = null;
      try
      {
        int cnt = 30;
        while (true)
        {
          // Check to see if any old router process is terminating...
          var rpcInfo = new Security.TcpServerConnectionInfo("127.0.0.1");
          var provider = Security.ServiceProvider.GetServiceProvider(rpcInfo);

          if (provider == null)
          {
            // Router not existing... OK, 
            return false;
          }
          var em = (Experiments.ExperimentManager)provider.GetService("ExperimentManager");
          // The result is discarded; if the request fails, the catch below makes the method return
          // false.
          em.GetExperiments();
          var routerStatus = 
            (Core.RouterStatusService)provider.GetService("RouterStatusService");
          if (!routerStatus.IsTerminating)
          {
            return true;
          }
          else
          {
            if (operation == null)
            {
              operation = LengthyOperation.Begin(GaltaVan.LabAssistant.UI.BaseUIProvider.MainForm,
                                                 "Waiting for previous instance of server to exit...");
            }
            System.Threading.Thread.Sleep(1000);
            cnt--;
            // Counts down from 30, so termination is requested once after about 30 seconds; cnt
            // then goes negative and never reaches zero again.
            if (cnt == 0)
            {
              dbgLogger.Warn("Wait for LabAssistantServer to exit timed out. Terminating the process");

              try
              {
                ServiceInterface.TerminateDeviceAndExperimentServer();
              }
              catch(Exception ex)
              {
                dbgLogger.Error("Failed to terminate device and experiment server", ex);       
              }
            }
          }
        }
      }
      catch (Exception)
      {
        return false;        
      }
      finally
      {
        if (operation != null)
        {
          // Keeps the wait message up one more second before closing it.
          System.Threading.Thread.Sleep(1000);
          operation.End();
        }
      }
    }
    internal void Start()
    {
      lock (SyncRoot)
      {
        // A repeated Start is ignored; only the first call probes and starts services.
        if (isStarted)
        {
          return;
        }

        isStarted = true;

        if (ShouldEnsureServiceIsRunning)
        {
          try
          {
            // A live router is reused as it is, and didStartService stays false in that case.
            if (!CheckIsRouterRunning())
            {
    
              didStartService = ServiceInterface.EnsureRunningDeviceAndExperimentServer();
              // Due to some annoying intialization issues, we must explicitly start
              // the service locator service, otherwise we'll get an exception
              // when the router needs to check user credentials.
              ServiceInterface.EnsureRunningServiceLocator();
            }
          }
          catch (Exception ex)
          {
            dbgLogger.Error(string.Format("Failed to create ServiceControllers"), ex);
          }
        }
      }
    }

    public bool? CheckIsExperimentRunning()
    {
      try
      {
        var rpcInfo = new Security.TcpServerConnectionInfo("127.0.0.1");
        var provider = Security.ServiceProvider.GetServiceProvider(rpcInfo);

        if (provider == null)
        {
          return null;
        }
        var em = (Experiments.ExperimentManager)provider.GetService("ExperimentManager");
        var exps = em.GetExperiments();
        // Any experiment known to the router counts as running, so one gives true and an empty
        // list false. Null means the router was unreachable or the query failed.
        return exps.Length > 0;
      }
      catch (Exception ex)
      {
        dbgLogger.Error(string.Format("Failed to check if an experiment is running"), ex);

      }

      return null;
    }

    internal void Stop()
    {
      bool shouldStopService;
      lock (SyncRoot)
      {
        if (!isStarted)
        {
          return;
        }

        isStarted = false;
        shouldStopService = didStartService;
        // With the setting on, services are stopped even when another process started them.
        if (ShouldEnsureServiceIsRunning)
        {
          shouldStopService = true;
        }
        if(shouldStopService)
        {
          bool? isExperimentRunning = CheckIsExperimentRunning();
          if (isExperimentRunning.HasValue)
          {
            if (isExperimentRunning.Value)
            {
              shouldStopService = false;
            }
          }
          else
          {
            // Failed to determine status... stop the service anyway.
            shouldStopService = true;             
          }
          if (shouldStopService)
          {
            try
            {
              ServiceInterface.StopDeviceAndExperimentServer();
              ServiceInterface.StopServiceLocator();
            }
            catch (Exception ex)
            {
              dbgLogger.Error("Failed to stop services", ex);
            }
          }
        }
      }
    }

    #region IDisposable Members

    public void Dispose()
    {
      Stop();
      // Stop has already run, so finalization is not needed.
      GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// Reaches Stop through Dispose when the object is collected without Dispose having been
    /// called.
    /// </summary>
    ~LocalServiceManager()
    {
      Dispose();
    }
  }
}
