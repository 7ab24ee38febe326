/*
 * Connects a command-entry box to an RPC command executor. Each line entered in the CommandEdit is
 * echoed to the command log and executed, and its result lines are printed there too; autocomplete
 * requests go to the same executor. Separately, start and stop attach and detach a handler that
 * copies every intercepted command to the snoop log, and isStarted makes repeated calls harmless.
 * When the constructor receives null, no handlers are attached, so entered commands are not
 * processed and autocomplete yields nothing.
 */
using System;
using System.Windows.Forms;

using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.Threading;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices {
	public class CommandInterface {
		protected TextOutControl commandLog, snoopLog;
		protected RPCCommander rpcCommander;
		private CommandEdit commandEdit;

		// RPC (or other event) handling ...
		private bool isStarted = false;

		// Perform commands using an rpcClient.
		public CommandInterface(RPCClient rpcClient, TextOutControl commandLog, 
            TextOutControl snoopLog, CommandEdit commandEdit) 
        {
			this.commandLog = commandLog;
            this.snoopLog = snoopLog;
            this.commandEdit = commandEdit;
			
			if (rpcClient != null)
            {
                rpcCommander = new RPCCommander(rpcClient);
				// Handlers are wired only when a commander exists; processCommand depends on this,
				// since it calls rpcCommander without a null check.
				commandEdit.ProcessCommand +=
					new ProcessCommandEventHandler(processCommand);
				commandEdit.AutocompleteCommand =
					new AutocompleteCommandEventHandler(Autocomplete);
            }
        }

        // Perform commands using an rpcCommander.
        public CommandInterface(RPCCommander rpcCommander, 
            TextOutControl commandLog, TextOutControl snoopLog, CommandEdit commandEdit) 
        {
            this.commandLog = commandLog;
            this.snoopLog = snoopLog;
            this.commandEdit = commandEdit;

            if (rpcCommander != null)
            {
                this.rpcCommander = rpcCommander;
                // This is registered with StaticClientSponsor here and unregistered in Dispose.
                StaticClientSponsor.Register(rpcCommander);
                commandEdit.ProcessCommand +=
                    new ProcessCommandEventHandler(processCommand);
                commandEdit.AutocompleteCommand =
                    new AutocompleteCommandEventHandler(Autocomplete);
            }
        }

		public void Dispose()
		{
			stop();
			// Removing a newly built delegate works because delegates compare equal when they
			// target the same method on the same instance.
			commandEdit.ProcessCommand -= new ProcessCommandEventHandler(processCommand);
			StaticClientSponsor.Unregister(rpcCommander);
		}
		// Execute an entered command and log the result.
		private void processCommand(object sender, ProcessCommandEventArgs e) 
        {
			commandLog.printLine(e.line);
			// A null result prints nothing beyond the echoed line; otherwise each returned string
			// goes on its own line.
			string[] result=rpcCommander.Execute(e.line);
            if (result != null) 
            {
                for (int i = 0; i < result.Length; i++) 
                {
                    commandLog.printLine(result[i]);
                }
            }
		}


		private string Autocomplete(object sender, string command) 
		{
			if (rpcCommander!=null)
				return rpcCommander.Autocomplete(command);
			else
				return null;
		}
		// RPC (or other event) handling ...
		public void start() {
		    if (!isStarted) 
		    {
		        // The flag is set before subscribing, so a failed subscription still counts as
		        // started and a second start call will not retry it.
		        isStarted = true;
		        if (rpcCommander != null) 
		        {
		            try 
		            {
		                rpcCommander.CommandIntercepted.AddMainThread(
		                    new RPCPlainTextCommandEventHandler(RPCCommander_CommandIntercepted));
		            }
		            catch (Exception x) 
		            {
		                // Communication exceptions are dropped silently; any other exception is
		                // passed to ExceptionManager as unexpected.
		                if (!ExceptionManager.IsCommunicationException(x)) 
		                {
		                    ExceptionManager.UnexpectedException(x);
		                }
		            }
		        }
		    }
		}

		public void stop() 
		{
		    if (isStarted) 
		    {
		        isStarted = false;
		        if (rpcCommander != null) {
		            try 
		            {
		                rpcCommander.CommandIntercepted.Remove(
		                    new RPCPlainTextCommandEventHandler(RPCCommander_CommandIntercepted));
		            }
		            catch (Exception x) 
		            {
		                if (!ExceptionManager.IsCommunicationException(x)) {
		                    ExceptionManager.UnexpectedException(x);
		                }
		            }
		        }
		    }
		}
		private void RPCCommander_CommandIntercepted(object source, RPCPlainTextCommandEventArgs e) {
            snoopLog.printLine(e.Command);
		}
	}
}
