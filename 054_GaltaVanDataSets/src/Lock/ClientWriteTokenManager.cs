/*
 * Client side of a single write token shared with a server over a chained socket.
 * requestPermission sends a request (byte 1, or 5 when repeating after REQUEST_TIMEOUT), and
 * Sender handles the server's replies. A grant (byte 2) sets hasToken and wakes threads blocked in
 * acquireToken. A plea (byte 3) makes the client send the token back (byte 4) unless it was just
 * used or major blocks are held. Every 100 ms TokenMonitor also returns the token once it has been
 * idle long enough. The token fields are shared by the calling thread, the socket callback and the
 * timer, and the callback and timer update them while holding GroupLock.StaticSyncRoot.
 */
using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;

namespace GaltaVan.DataSets.Lock
{
  /// <summary> Client-side management of write vs read-lock access to the client's dataset side. </summary>
  public class ClientWriteTokenManager : Boss, IValueServerContext
  {
  	static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger (typeof (ClientWriteTokenManager));

    /// <summary>
    /// When true, MonitorToken also returns the token HARD_TIMEOUT_LAZY after tickPleaStarted
    /// without any plea; when false the lazy hard timeout is TimeSpan.MaxValue, so only idle time
    /// counts.
    /// </summary>
    static bool enableHardLazyReturn = false;


    static readonly System.TimeSpan REQUEST_MIN_WAIT = System.TimeSpan.FromMilliseconds (100);
    /// <summary>
    /// Idle limits since last use: TIMEOUT_LAZY normally, TIMEOUT_PLEADING once the server has
    /// pleaded. TIMEOUT_PLEADING is also the "recent use" window of hasRecentGrant, so a plea
    /// arriving 10 ms after a use (10 &lt; 20) is deferred rather than answered.
    /// </summary>
    static readonly System.TimeSpan TIMEOUT_LAZY = System.TimeSpan.FromMilliseconds (200);
    static readonly System.TimeSpan TIMEOUT_PLEADING = System.TimeSpan.FromMilliseconds (20);
    /// <summary>
    /// Hard limits count from tickPleaStarted, not from last use. While pleading, a token kept in
    /// constant use still goes back 200 ms after the first plea, provided numMajorBlocks is zero.
    /// </summary>
    static readonly System.TimeSpan HARD_TIMEOUT_LAZY = System.TimeSpan.FromMilliseconds (1000);
    static readonly System.TimeSpan HARD_TIMEOUT_PLEADING = System.TimeSpan.FromMilliseconds (200);

    /// <summary> Maximum time (in millis) to wait for a token hand-over to happen once it has been requested. </summary>
    static readonly System.TimeSpan REQUEST_TIMEOUT = System.TimeSpan.FromMilliseconds (10000);

    private ClientWriteTokenManager.Sender sender;
    private ClientWriteTokenManager.TokenMonitor monitor;

    private string name;
    /// <summary>
    /// hasToken is true from a grant until the token is sent back. hasFailed is set by
    /// Sender.senderFailed and from then on makes requestPermission answer true without a token.
    /// </summary>
    private bool hasToken = false;
    private bool hasFailed = false;
    /// <summary>
    /// Grant time; idle time is measured from it while hasTickLastGranted is false, that is, before
    /// the first use after a grant.
    /// </summary>
    private TickCount tickGotToken = TickCount.Zero;

    private bool isClosed = false;
    /// <summary>
    /// tickPleaStarted is set only when pleading begins, so later pleas do not push back the hard
    /// timeout.
    /// </summary>
    private bool isPleading = false;
    private TickCount tickPleaStarted = TickCount.Zero;
    /// <summary>
    /// Set when a request is sent and cleared only when the token is returned, so at most one
    /// request is outstanding; a resend happens only after REQUEST_TIMEOUT.
    /// </summary>
    private bool hasTickLastRequest = false;
    private TickCount tickLastRequest = TickCount.Zero;
    /// <summary>
    /// Time of the last use through requestPermission; cleared on each grant so idle time restarts
    /// from tickGotToken.
    /// </summary>
    private bool hasTickLastGranted = false;
    private TickCount tickLastGranted = TickCount.Zero;

    private static bool shouldKillProcess = false;

    /// <summary>
    /// Scratch buffer, flushed before each packet, reused by the request, plea and monitor paths.
    /// </summary>
    private BuildBuffer tmpBuildBuffer = new BuildBuffer ();


    public ClientWriteTokenManager (ReceiverSocket receiver)
    {
      this.sender = new ClientWriteTokenManager.Sender (this, receiver);
    }

    /// <summary>
    /// The sender is opened before the monitor starts, so the first timer tick can already relay a
    /// return.
    /// </summary>
    public void open ()
    {
      sender.senderOpen (true);
      monitor = new TokenMonitor(this);
      monitor.Start ();
    }

    /// <summary>
    /// Only acts after open. Once isClosed is set, requestPermission returns false and acquireToken
    /// throws.
    /// </summary>
    public void close ()
    {
      if (monitor != null)
      {
        monitor.Stop ();
        monitor = null;
        this.isClosed = true;
        sender.senderOpen (false);
      }
    }


    /// <summary> Name that identifiers the manager in debug messages. </summary>
    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        this.name = value;
      }
    }


    /// <summary> Debugging. Flags that the current process should be killed. </summary>
    public static void killProcess ()
    {
      shouldKillProcess = true;
    }

    #region TOKEN

    private int nGrants = 0;
    private int nReturns = 0;
    /// <summary>
    /// Set when a request times out; the next successful use clears it and logs the recovery.
    /// </summary>
    private bool tokenPossiblyLost = false;


    /// <summary>
    /// Byte 1 is a first request, byte 5 a repeat. Without a sender the token counts as held and
    /// false is returned, which requestPermission turns into permission granted.
    /// </summary>
    private bool transmitRequest (TickCount currentTick, bool repeat)
    {
      tickLastRequest       = currentTick;
      hasTickLastRequest    = true;
      if (sender == null)
      {
        Console.WriteLine ("ClientWriteTokenManager.sender == null");
        hasToken = true;
        return false;
      }
      else
      {
        tmpBuildBuffer.flush ();
        tmpBuildBuffer.appendByte (repeat ? 5 : 1);
        sender.relayForwardPacket (tmpBuildBuffer.toPacketAndFlush (), 0);
        return true;
      }
    }

    /// <summary> Returns true if the token is held; otherwise requests it and returns false while the grant is pending. </summary>
    public bool requestPermission ()
    {
      // Example: first call finds no token and no request, sends byte 1 and returns false; after
      // byte 2 arrives the next call returns true and stamps tickLastGranted.
      TickCount t = TickCount.Now;
      if (isClosed)
      {
        return false;
      }

      if (hasToken || hasFailed)
      {
        this.tickLastGranted    = t;
        this.hasTickLastGranted = true;
        if (tokenPossiblyLost)
        {
          tokenPossiblyLost = false;
          dbgLogger.Info ("Token recovered");
          Console.WriteLine ("Token recovered");
        }
        return true;
      }

      // Example: request sent at 0 and no grant by 10.5 s; the request is resent with the repeat
      // byte, and transmitRequest restarts the 10 s timer.
      if (    this.hasTickLastRequest 
           && (t - this.tickLastRequest) > REQUEST_TIMEOUT)
      {
        tokenPossiblyLost = true;
        dbgLogger.Warn ("Token request lost?");
        Console.WriteLine ("Token request lost?");
        transmitRequest (t, true);
        return false;                         // note: intentionally return after retrying
      }
      else if (hasTickLastRequest)            // if already requesting
      {
        return false;
      }

      if (transmitRequest (t, false))
      {
        if (hasToken)
        {
          tickLastGranted = t;
          hasTickLastGranted = true;
          if (tokenPossiblyLost)
          {
            tokenPossiblyLost = false;
            dbgLogger.Info ("Token recovered");
            Console.WriteLine ("Token recovered");
          }
          return true;
        }
        else
        {
          return false;                       // grant is pending
        }
      }
      else
      {
        // transmitRequest has set hasToken, so later calls take the early path.
        return true;                          // no token manager attached
      }
    }

    /// <summary> Waits until the token has been received. </summary>
    public void acquireToken ()
    {
      // Holding StaticSyncRoot while waiting lets the grant handler wake this thread with
      // PulseAll. A 10 s timeout only logs a message; the loop then re-asks, and requestPermission
      // resends after REQUEST_TIMEOUT. A closed manager grants no token: its data set is gone.
      while (!requestPermission ())
      {
        if (isClosed)
          throw new DataSetDisconnectedException ();
        if (!GroupLock.StaticSyncRoot.Wait (10000))
        {
          Console.WriteLine ("Wait timeout'd");
        }
      }
    }


    private class Sender : ChainedSenderSocket
    {
      private ClientWriteTokenManager parent;
      internal Sender (ClientWriteTokenManager parent, ReceiverSocket receiver) : base (receiver)
      {
        this.parent = parent;
      }

      private ExtractBuffer extractBuffer = new ExtractBuffer ();

      /// <summary>
      /// The first byte selects the message; any tag other than 2 or 3 is ignored. A packet too
      /// short to read is reported through Unexpected.
      /// </summary>
      public override void receiveBackwardPacket (Packet packet, int hFrom)
      {
        extractBuffer.setInput (packet);

        try
        {
          int  tag   = extractBuffer.readByte ();
          TickCount t   = TickCount.Now;
          switch (tag)
          {
            case 2 :                    // requestGranted
            {
              // Clearing hasTickLastGranted makes idle time count from this grant, not from a use
              // under an earlier grant.
              using (MonitorLock lck = GroupLock.StaticSyncRoot.Lock ())
              {
                parent.hasToken          = true;
                parent.tickGotToken      = t;
                parent.hasTickLastGranted = false;
                parent.nGrants++;
                GroupLock.StaticSyncRoot.PulseAll ();     // release thread waiting in acquireToken()
              }
            }
            break;

            case 3 :                    // pleaRequest
            {
              using (MonitorLock lck = GroupLock.StaticSyncRoot.Lock ())
              {
                if (!parent.hasToken)
                {
                  Console.WriteLine ("Received plea even though we've returned the token");
                  dbgLogger.Warn ("Received plea even though we've returned the token");
                  return;
                }

                // The token goes back at once only if it was not used within TIMEOUT_PLEADING and
                // no major block holds it; otherwise the plea is remembered and TokenMonitor
                // returns it under the shorter pleading timeouts.
                if (    !parent.hasRecentGrant (t)
                     && parent.MayReturnToken)
                {
                  parent.hasToken              = false;
                  // Clearing the request flag lets the next requestPermission send a fresh request
                  // instead of waiting on the old one.
                  parent.hasTickLastRequest    = false;
                  parent.tmpBuildBuffer.flush ();
                  parent.tmpBuildBuffer.appendByte (4);        // returnRequest
                  base.relayForwardPacket (parent.tmpBuildBuffer.toPacketAndFlush (), 0);
                  parent.isPleading            = false;
                  parent.nReturns++;
                }
                else
                {
                  if (!parent.isPleading)
                    parent.tickPleaStarted = TickCount.Now;
                  parent.isPleading = true;
                }
              }
            }
            break;

            default :                   // unrecognized packet
            {
            }
            break;
          }
        }
        catch (System.IO.EndOfStreamException ex)
        {
          Unexpected.exception (ex);
        }
      }

      public override void senderFailed ()
      {
        parent.hasFailed = true;
      }
    }

    #endregion TOKEN


    #region IVALUESERVERCONTEXT
    
    private int numActiveLocks;
    /// <summary>
    /// Count of nested major blocks; while above zero the token is never returned, either by plea
    /// or by timer.
    /// </summary>
    private int numMajorBlocks;

    public void AddLock (GroupLock groupLock)
    {
      numActiveLocks++;
    }

    public void RemoveLock (GroupLock groupLock)
    {
      numActiveLocks--;
    }

    /// <summary>
    /// The token is acquired before the count rises, so a block only counts once the token is held.
    /// Callers pair each call with RemoveMajorBlock.
    /// </summary>
    public void AddMajorBlock (object blocker)
    {
      using (MonitorLock lck = GroupLock.StaticSyncRoot.Lock ())
      {
        acquireToken ();
        numMajorBlocks++;
      }
    }

    public void RemoveMajorBlock (object blocker)
    {
      using (MonitorLock lck = GroupLock.StaticSyncRoot.Lock ())
      {
        numMajorBlocks--;
      }
    }


    private bool MayReturnToken
    {
      get
      {
				return numMajorBlocks == 0;
      }
    }

    /// <summary>
    /// Measures from the last use if any use happened since the grant, otherwise from the grant
    /// itself.
    /// </summary>
    private bool hasRecentGrant (TickCount tick)
    {
      if (!hasTickLastGranted)
        return((tick - tickGotToken) < TIMEOUT_PLEADING);
      else
        return((tick - tickLastGranted) < TIMEOUT_PLEADING);	// we don't use GroupLock.MonitorTokenSigleton.tickLastGranted since it's (possible, but unlikely) that two different tokens use the same dataset???
    }
    #endregion


    /// <summary>
    /// Timer-driven idle check; its tick runs with StaticSyncRoot's monitor as sync root.
    /// </summary>
    private class TokenMonitor
    {
      ClientWriteTokenManager parent;

      VanillaTimer idleTimer;

      bool hasPrintedLongOwnership;

      internal TokenMonitor (ClientWriteTokenManager parent)
      {
        this.parent = parent;

        idleTimer = new VanillaTimer (new System.EventHandler (idleTimer_Tick), 100);
        idleTimer.SyncRootMonitor = GroupLock.StaticSyncRoot.Monitor;
      }

      internal void Start ()
      {
        idleTimer.Enabled = true;
      }

      internal void Stop ()
      {
        idleTimer.Enabled = false;
      }

      private void MonitorToken ()
      {
        // Example: not pleading and enableHardLazyReturn false gives 200 ms idle and no hard
        // limit; pleading gives 20 ms idle and 200 ms hard.
        System.TimeSpan timeout     = TIMEOUT_LAZY;
        System.TimeSpan hardTimeout = enableHardLazyReturn ? HARD_TIMEOUT_LAZY : System.TimeSpan.MaxValue;
        if (parent.isPleading)
        {
          timeout     = TIMEOUT_PLEADING;
          hardTimeout = HARD_TIMEOUT_PLEADING;
        }
        using (MonitorLock lck = GroupLock.StaticSyncRoot.Lock ())
        {
          if (parent.hasToken)
          {
            TickCount t = TickCount.Now;
            // If no use has happened since the grant, idle time is measured from the grant itself,
            // and the token goes back whether or not anyone asked.
            if (   (   (!parent.hasTickLastGranted && (t - parent.tickGotToken) > timeout)
					        || (parent.hasTickLastGranted && (t - parent.tickLastGranted) > timeout)
					        || ((parent.isPleading || enableHardLazyReturn) && (t - parent.tickPleaStarted) > hardTimeout))
		          && parent.MayReturnToken
			       )
            { // spontaneous return of token - notice this avoids having to reply to any pleas
              // Same field updates and return byte as the plea path, so the server sees one kind
              // of return either way.
              parent.hasToken            = false;
              parent.hasTickLastRequest  = false;
              parent.tmpBuildBuffer.flush ();
              parent.tmpBuildBuffer.appendByte (4);	      // returnRequest, intentionally not using returnOffer
              parent.sender.relayForwardPacket (parent.tmpBuildBuffer.toPacketAndFlush (), 0);
              parent.isPleading            = false;
              parent.nReturns++;
            }
          }
          else
          {
            hasPrintedLongOwnership = false;
          }
        }
      }

      private void idleTimer_Tick(object sender, System.EventArgs e)
      {
        MonitorToken ();
      } 
    }
  }
}
