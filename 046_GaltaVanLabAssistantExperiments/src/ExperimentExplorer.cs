/*
 * Feeds a toolbar explorer with one entry per experiment known to ExperimentTracker, each wrapped
 * in the client cache that ExperimentControllerClientManager returns. For every entry it supplies
 * the mini viewer, document form, text and small icon. Tracker add and remove events rebuild the
 * entry array, and per-entry name-change and transfer events refresh the shown text.
 * ShowExperiment may run before the experiment exists, in which case the request waits in
 * showWhenAdded until a matching added or transferred event arrives. Right-click commands are
 * enabled from the experiment state and forwarded to ExperimentCommandHelper, and finished or
 * signature-pending results are handed to the results explorer.
 */
using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments
{
  public class ExperimentExplorer : ControlToolBarExplorerBase<ExperimentControllerClientCache>
  {
    /// <summary>
    /// Logger instance for class 
    /// </summary>
    private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ExperimentExplorer));
    /// <summary>
    /// Every entry gets the same fixed menu, and ExperimentCommandListener decides per entry which
    /// commands are enabled.
    /// </summary>
    private static readonly UICommand[] commands =
      new UICommand[]
        {
          ExperimentCommand.ADD_DEVICE,
          UICommand.SEPARATOR,
          ExperimentCommand.SET_EXP_START,
          ExperimentCommand.END_EXPERIMENT,
          UICommand.SEPARATOR,
          ExperimentCommand.ADD_COMMENT
        };
    /// <summary>
    /// Rebuilt in tracker order on every add or remove, and searched by experiment reference when
    /// showing an entry.
    /// </summary>
    private ExperimentControllerClientCache[] currentClientCaches;
    /// <summary>
    /// A pending show request, set by ShowExperiment and cleared once the entry is shown from the
    /// added event.
    /// </summary>
    private Experiment showWhenAdded;
    private Results.ResultsExplorer resultsExplorer;
    System.Collections.Specialized.ListDictionary experimentForms = new System.Collections.Specialized.ListDictionary();

    /// <summary>
    /// The entries are built before the tracker events are subscribed, so experiments that already
    /// exist appear at once. resultsExplorer may be null and is checked before each use.
    /// </summary>
    public ExperimentExplorer(ControlToolBar toolBar, IDocumentFormShower documentShower, Results.ResultsExplorer resultsExplorer) : base(toolBar, documentShower)
    {
      this.resultsExplorer = resultsExplorer;

      UpdateToolBar();
      ExperimentTracker.Current.ExperimentAdded += new ExperimentEventHandler(this.ExperimentTracker_ExperimentAdded);
      ExperimentTracker.Current.ExperimentRemoved += new ExperimentEventHandler(this.ExperimentTracker_ExperimentRemoved);
      ResultsTracker.FileSigningPending +=new GaltaVan.LabAssistant.Results.ResultsEventHandler(this.ResultsTracker_SignatureFilePending);
    }

    /// <summary>
    /// Creates the special control used when browsing an existing document.
    /// </summary>
    protected override Control CreateMiniViewer(ExperimentControllerClientCache entry)
    {
      return ExperimentControllerClientManager.CreateExperimentMiniViewer(entry.Controller);
    }

    protected override bool HasMiniViewer(ExperimentControllerClientCache entry)
    {
      return true;
    }

    protected override Form CreateDocumentForm(ExperimentControllerClientCache entry)
    {
      return new ExperimentForm(entry.Experiment);
    }

    protected override string GetEntryText(ExperimentControllerClientCache entry)
    {
      return entry.ExperimentName;
    }

    protected override System.Drawing.Image GetSmallImage(ExperimentControllerClientCache entry)
    {
      return ExperimentControllerClientManager.GetSmallImage(entry.Controller);
    }

    /// <summary>
    /// Each entry's name and transfer events are wired here and unwired in OnEntryRemoved.
    /// </summary>
    protected override void OnEntryAdded(ExperimentControllerClientCache entry)
    {
      ExperimentControllerClientCache clientCache = entry;

      clientCache.ExperimentNameChanged += new EventHandler(Experiment_NameChanged);
      clientCache.ExperimentTransferred += new EventHandler(clientCache_ExperimentTransferred);
    }

    delegate void ShowAsyncMessageDelegate(string message);

    void DoShowAsyncMessage(string message)
    {
      MessageBox.Show(
        BaseUIProvider.MainForm,
        message,
        LabAssistantCore.ApplicationName,
        MessageBoxButtons.OK);
    }

    /// <summary>
    /// BeginInvoke posts the message box to the main form's thread, so the call works from other
    /// threads and returns without waiting for the box to close.
    /// </summary>
    void ShowAsyncMessage(string message)
    {
      BaseUIProvider.MainForm.BeginInvoke(new ShowAsyncMessageDelegate(DoShowAsyncMessage), message);
    }

    protected override void OnEntryRemoved(ExperimentControllerClientCache entry)
    {
      System.Console.WriteLine("OnEntryRemoved");
      ExperimentControllerClientCache clientCache = entry;

      // Removing new delegate instances detaches the handlers added earlier, because delegate
      // equality compares the target and the method.
      clientCache.ExperimentNameChanged -= new EventHandler(Experiment_NameChanged);
      clientCache.ExperimentTransferred -= new EventHandler(clientCache_ExperimentTransferred);


      if (IsShowingEntry(entry))
      {
        // When the removed entry was on screen and its results document exists, the results file
        // replaces it. This happens only if the file was saved by this client or no saving client
        // is recorded (Guid.Empty).
        if (clientCache.IsResultsDocumentCreated &&
              (clientCache.SaveClientGuid == LabAssistantSettings.ClientGuid ||
               clientCache.SaveClientGuid == Guid.Empty) && this.resultsExplorer != null)
        {
          resultsExplorer.ShowResults(clientCache.ExperimentFile);
        }
      }
    }

    private void UpdateToolBar()
    {
      // One cache per tracked experiment, in the same order, is passed to the base class as the
      // full set of entries.
      Experiment[] exps = ExperimentTracker.Current.GetExperiments();
      this.currentClientCaches = new ExperimentControllerClientCache[exps.Length];

      for (int i = 0; i < exps.Length; i++)
      {
        this.currentClientCaches[i] = ExperimentControllerClientManager.GetClientCache(exps[i]);
      }

      UpdateToolBar(this.currentClientCaches);
    }

    /// <summary>
    /// Invoked to get the context menu when right-clicking any entry
    /// </summary>
    protected override CommandSet GetContextMenu(
      ExperimentControllerClientCache entry, out IUICommandListener listener)
    {
      ExperimentControllerClientCache controllerCache = entry;
      listener = new ExperimentCommandListener(controllerCache);
      return new StaticCommandSet(commands);
    }

    class ExperimentCommandListener : IUICommandListener
    {
      ExperimentControllerClientCache controllerCache;

      internal ExperimentCommandListener(ExperimentControllerClientCache controllerCache)
      {
        this.controllerCache = controllerCache;
      }

      /// <summary>
      /// Sets Enabled and returns true for each of the four menu commands, and returns false for
      /// any other command. Comments need Running, Reducing or Initialised, End also allows Ended,
      /// and changing the start needs Running plus the cache's AllowExperimentStartChange.
      /// </summary>
      public bool updateCommand(UICommand cmd, CommandUpdater cu)
      {
        ExperimentState state = controllerCache.ExperimentState;
        if (cmd == ExperimentCommand.ADD_COMMENT)
        {
          cu.Enabled = state == ExperimentState.Running ||
              state == ExperimentState.Reducing || state == ExperimentState.Initialised;
          return true;
        }
        else if (cmd == ExperimentCommand.END_EXPERIMENT)
        {
          cu.Enabled = state == ExperimentState.Running ||
              state == ExperimentState.Reducing || state == ExperimentState.Initialised ||
              state == ExperimentState.Ended;
          return true;
        }
        else if (cmd == ExperimentCommand.ADD_DEVICE)
        {
          cu.Enabled = state != ExperimentState.Ended && state != ExperimentState.Ended;
          return true;
        }
        else if (cmd == ExperimentCommand.SET_EXP_START)
        {
          cu.Enabled = (state == ExperimentState.Running) && controllerCache.AllowExperimentStartChange;
          return true;
        }

        return false;
      }

      /// <summary>
      /// Each command runs with the main form as owner and returns true once handled.
      /// </summary>
      public bool processCommand(UICommand cmd, CommandState cmdState)
      {
        if (cmd == ExperimentCommand.ADD_COMMENT)
        {
          ExperimentCommandHelper.AddComment(BaseUIProvider.MainForm, controllerCache);
          return true;
        }
        else if (cmd == ExperimentCommand.ADD_DEVICE)
        {
          ExperimentCommandHelper.AddDevice(BaseUIProvider.MainForm, controllerCache);
          return true;
        }
        else if (cmd == ExperimentCommand.END_EXPERIMENT)
        {
          ExperimentCommandHelper.EndExperiment(BaseUIProvider.MainForm, controllerCache);
          return true;
        }
        else if (cmd == ExperimentCommand.SET_EXP_START)
        {
          ExperimentCommandHelper.SetExperimentStart(BaseUIProvider.MainForm, controllerCache);
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// If the experiment is not yet an entry, the request stays in showWhenAdded, and a later call
    /// replaces an earlier pending request.
    /// </summary>
    public void ShowExperiment(Experiment experiment)
    {
      this.showWhenAdded = experiment;
      for (int i = 0; i < this.currentClientCaches.Length; i++)
      {
        if (this.currentClientCaches[i].Experiment == experiment)
        {
          ShowEntry(this.currentClientCaches[i]);
          this.showWhenAdded = null;
          return;
        }
      }
    }

    private bool disposed = false;

    protected override void Dispose(bool disposing)
    {
      // The disposed flag makes sure the tracker handlers are removed only once, on the first
      // disposing call.
      if (!this.disposed)
      {
        if (disposing)
        {
          ExperimentTracker.Current.ExperimentAdded -= new ExperimentEventHandler(this.ExperimentTracker_ExperimentAdded);
          ExperimentTracker.Current.ExperimentRemoved -= new ExperimentEventHandler(this.ExperimentTracker_ExperimentRemoved);
          this.disposed = true;
        }
      }
    }


    private void ExperimentTracker_ExperimentAdded(object source, ExperimentEventArgs e)
    {
      // The array is rebuilt first so the newly added experiment can be found below.
      UpdateToolBar();
      if (showWhenAdded == e.Experiment)
      {
        this.showWhenAdded = null;
        for (int i = 0; i < this.currentClientCaches.Length; i++)
        {
          if (this.currentClientCaches[i].Experiment == e.Experiment)
          {
            ShowEntry(this.currentClientCaches[i]);
            return;
          }
        }
      }
    }

    private void ExperimentTracker_ExperimentRemoved(object source, ExperimentEventArgs e)
    {
      UpdateToolBar();
    }

    private void Experiment_NameChanged(object src, EventArgs e)
    {
      UpdateText((ExperimentControllerClientCache)src);
    }

    /// <summary>
    /// Reacts only while the matching entry is shown, passing the cache's requested signature
    /// together with the file.
    /// </summary>
    void ResultsTracker_SignatureFilePending(object source, ResultsEventArgs e)
    {
      ExperimentControllerClientCache clientCache = ExperimentControllerClientManager.GetClientCache(e.FileId);
      if (clientCache != null && IsShowingEntry(clientCache))
      {
        if (resultsExplorer != null)
          resultsExplorer.ShowResults(e.File, clientCache.RequestedSignature);
      }
    }

    private void clientCache_ExperimentTransferred(object sender, EventArgs e)
    {
      this.UpdateText((ExperimentControllerClientCache)sender);

      // A transfer can also complete a pending ShowExperiment for the same experiment.
      if (this.showWhenAdded == ((ExperimentControllerClientCache)sender).Experiment)
      {
        ShowEntry((ExperimentControllerClientCache)sender);
        return;
      }
    }
  }
}
