namespace GaltaVan.DataSets.Lock
{
	using System;
	using GaltaVan.Com;
	using GaltaVan.Com.Socket;
	
	/// <summary> <code>ServerWriteTokenManager</code> implements a simple distributed many-to-one
	/// token scheme. </summary>
	public class ServerWriteTokenManager : TokenManagerCommon
	{
		class Client:ChainedSenderSocket
		{
			private void  InitBlock()
			{
				extractBuffer = new ExtractBuffer();
				tmpBuildBuffer = new BuildBuffer();
			}
			private ServerWriteTokenManager parent;
			internal bool hasToken;
			internal bool isReturning;
			private bool seemsStuck; // the above and unstuck are related to debugging
			private System.DateTime tickLastAccept;
			private System.DateTime tickLastPlea;
			private System.DateTime tickLastPing;
			private System.String nameOfClient; // only for debugging
			private ExtractBuffer extractBuffer;
			private BuildBuffer tmpBuildBuffer;
			
			internal Client(ServerWriteTokenManager parent, ReceiverSocket receiver, System.String nameOfClient):base(receiver)
			{
				InitBlock();
				this.parent = parent;
				this.nameOfClient = nameOfClient;
			}
			
			/// <summary>
			/// Sets the owner before sending the grant, so a reply processed under the parent lock
			/// sees a consistent owner.
			/// </summary>
			internal void  acceptToken()
			{
				tickLastAccept = System.DateTime.Now;
				
				if (seemsStuck)
				{
					seemsStuck = false;
					System.Console.WriteLine("Unstuck (\"" + nameOfClient + "\")");
				}
				
				hasToken = true;
				isReturning = false;
				parent.tokenOwner = this;
				
				tmpBuildBuffer.flush();
				tmpBuildBuffer.appendByte(CMD_TOKEN_GRANTED);
				this.relayForwardPacket(tmpBuildBuffer.toPacket(), 0);
			}
			
			internal void  transmitPlead()
			{
				tickLastPlea = System.DateTime.Now;
				isReturning = true;
				
				tmpBuildBuffer.flush();
				tmpBuildBuffer.appendByte(CMD_RETURN_TOKEN_PLEAD);
				this.relayForwardPacket(tmpBuildBuffer.toPacket(), 0);
			}
			
			internal void  transmitPing()
			{
				System.DateTime now = System.DateTime.Now;
				tickLastPing = now;
				
				// Both spans are computed as past minus now, so they come out negative; neither
				// value is used afterwards.
				System.TimeSpan td = tickLastAccept.Subtract(now);
				double timeSinceAccept = td.TotalSeconds;

				td = tickLastPlea.Subtract(now);
				double timeSincePlea = td.TotalSeconds;
				
				tmpBuildBuffer.flush();
				tmpBuildBuffer.appendByte(CMD_PING);
				this.relayForwardPacket(tmpBuildBuffer.toPacket(), 0);
			}
			
			public override void  receiveBackwardPacket(Packet packet, int hFrom)
			{
				// All state changes run under the parent lock, which guards the token owner, the
				// queue and the client list together.
				lock (parent)
				{
					extractBuffer.setInput(packet);
					int cmd;
					try
					{
						cmd = extractBuffer.readByte();
						
						switch (cmd)
						{
							
							case CMD_TOKEN_REQUEST: 
								
							case CMD_TOKEN_REQUEST_REPEAT: 
								// A repeat request marks the client as seemingly stuck;
								// acceptToken clears the mark when the token finally arrives.
								if (cmd == CMD_TOKEN_REQUEST_REPEAT)
								{
									System.Console.WriteLine("Token request repeat (\"" + nameOfClient + "\")");
									seemsStuck = true;
								}
								
								// note that the "if (cmd == ..." thing helps if a request for token
								// is repeated when the token has been issued, which isn't supposed to happen
								// but if it does, it would cause a real deadlock without this "if".
								
								if (hasToken)
								{
									System.Console.WriteLine("CMD_TOKEN_REQUEST was received from client that is supposed to have the token (\"" + nameOfClient + "\")");
									break;
								}
								
								// A client is queued at most once, so duplicate requests never
								// give it two turns.
								if (parent.queue.IndexOf(this) >= 0)
								{
									System.Console.WriteLine("Client already in queue for the token (\"" + nameOfClient + "\")");
									break;
								}
								
								parent.queue.Add(this);
								
								// With no owner the token goes straight to the head of the queue;
								// otherwise the owner is asked to return it.
								if (parent.tokenOwner == null)
								{
									parent.grantToken();
								}
								else
								{
									parent.beg();
								}
								
								break;
							
							
							case CMD_TOKEN_RETURNED: 
								// A return from a client that does not hold the token is ignored,
								// so a late or duplicate return cannot free someone else's token.
								if (!hasToken)
								{
									break;
								}
								
								parent.tokenOwner = null;
								hasToken = false;
								isReturning = false;
								
								parent.grantToken();
								break;
							}
					}
					catch (System.IO.EndOfStreamException end)
					{
						GaltaVan.Util.Unexpected.exception(end);
					}
				}
			}
			
			public override void  senderFailed()
			{
				// doesn't actually take care of what happens if the token owner disconnects and so on
				lock (parent)
				{
					// Remove on an ArrayList does nothing when the item is absent, so a client
					// dropped twice is harmless.
					parent.clients.Remove(this);
					parent.queue.Remove(this); // ignore if not queued
					
					// ok, this is sort of a emergency exit, if the client that which
					// has the token disconnects or timeout then the token is considered
					// free for eternity, without the original owner handling it
					// what this SHOULD do is (1) shut down other stuff that depends on
					// the client shutting down (such as a many-to-one scheme) and (2)
					// negotiate a take-over with the other machines. Since this is
					// for a pseudo-prototype, this stuff is not considered very important
					// the pseudo-prototype will have the slaves as clients to a master
					// with fine shutdown and health checks etc.
					
					if (hasToken)
					{
						parent.tokenOwner = null;
						parent.grantToken();
					}
				}
			}
		}
		
		private Client tokenOwner;
		private System.Collections.ArrayList clients = new System.Collections.ArrayList();
		internal System.Collections.ArrayList queue = new System.Collections.ArrayList();
		
		// internal methods, for packets
		
		private void  grantToken()
		{
			// Both early returns make the method safe to call whenever; it only acts with no owner
			// and a non-empty queue.
			if (tokenOwner != null)
			{
				// this will occur due to race conditions, always check before invoking this
				return ;
			}
			
			if (queue.Count == 0)
			{
				// this too will occur due to race conditions, always check before invoking this
				return ;
			}
			
			// First in, first out: the oldest request gets the token.
			Client newTokenOwner = (Client) queue[0];
			queue.RemoveAt(0);
			newTokenOwner.acceptToken();
			tokenOwner = newTokenOwner;
			
			if (queue.Count > 0)
			{
				// begging afterwards will cause the new user of the token
				// to oblige by giving it within reasonable time.
				// Since this class doesn't, at the moment, negotiate the maximum time
				// between a grant and a plead, a client that doesn't want to give up
				// the token can stall without begging (infinitely or too long), assuming
				// there is more than one client, and without being detected and struck
				// off the client list
				
				beg();
			}
		}
		
		internal void  beg()
		{
			if (tokenOwner == null)
				return ; // no one has the token anyway, dangerous (but expected) race condition
			// Only one plea is sent per grant; isReturning stays set until the token is returned
			// or granted again.
			if (tokenOwner.isReturning)
				return ;
			tokenOwner.transmitPlead();
		}
		
		
		public ServerWriteTokenManager()
		{
		}
		
		public void  start()
		{
		}
		
		public void  stop()
		{
			lock (this)
			{
				// Iterates backwards because closing a sender may remove the client from the list
				// during the loop.
				for (int i = clients.Count; (--i) >= 0; )
				{
					Client client = (Client) clients[i];
					
					client.senderOpen(false); // the receiver close will remove from list
					
					// Removes the entry only if the close did not already remove it.
					if (clients.Count > i)
					{
						clients.RemoveAt(i);
					}
				}
			}
		}
		
		public void  acceptClient(ReceiverSocket receiver, System.String nameOfClient)
		{
			lock (this)
			{
				Client client = new Client(this, receiver, nameOfClient);
				client.senderOpen(true);
				clients.Add(client);
			}
		}
	}
}
