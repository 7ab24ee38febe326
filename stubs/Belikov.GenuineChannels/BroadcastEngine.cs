// Stand-in for Belikov.GenuineChannels (the remoting library): broadcasting a call to every
// registered receiver. A receiver whose call fails is dropped.
using System;
using System.Collections;
using System.Reflection;

namespace Belikov.GenuineChannels.BroadcastEngine
{
	public class Dispatcher
	{
		private readonly ArrayList receivers = new ArrayList();

		public void Add(MarshalByRefObject receiver)
		{
			lock (this.receivers)
				this.receivers.Add(receiver);
		}

		public void Remove(MarshalByRefObject receiver)
		{
			lock (this.receivers)
				this.receivers.Remove(receiver);
		}

		/// <summary>Calls the method on each receiver; returns the answers of those that answered.</summary>
		public object[] Invoke(string methodName, params object[] args)
		{
			object[] current;
			lock (this.receivers)
				current = this.receivers.ToArray();
			ArrayList answers = new ArrayList();
			foreach (MarshalByRefObject receiver in current)
			{
				try
				{
					answers.Add(receiver.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, receiver, args));
				}
				catch (Exception)
				{
					this.Remove(receiver);
				}
			}
			return answers.ToArray();
		}
	}
}
