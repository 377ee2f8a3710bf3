using System;
using System.Collections.Generic;
using System.Threading;

namespace PrireRel.Communication
{
	/// <summary>
	/// The connection's own memory of what recently moved on it: the last few commands sent and the time of the
	/// most recent reply. When the link dies, the record becomes the ConnectionLostEventArgs of the loss.
	/// </summary>
	internal class RecentTraffic
	{
		/// <summary>how many sent commands are kept</summary>
		private const int RecentSendCount = 8;

		/// <summary>the commands sent most recently, a ring written where sentNext points</summary>
		private readonly SentCommand[] sent = new SentCommand[RecentSendCount];
		private readonly object sentLock = new object();
		private int sentNext;
		private int sentCount;
		/// <summary>when the last reply came back, in ticks; 0 while nothing has</summary>
		private long lastReceivedTicks;

		/// <summary>notes one command the connection has just sent</summary>
		public void NoteSent(byte[] msg)
		{
			lock (sentLock)
			{
				// Once the ring is full this overwrites the oldest send, so only the last
				// RecentSendCount commands survive.
				sent[sentNext] = new SentCommand(DateTime.Now, msg);
				sentNext = (sentNext + 1) % RecentSendCount;
				if (sentCount < RecentSendCount) sentCount++;
			}
		}

		/// <summary>notes that the connection has just read a reply</summary>
		public void NoteReceived() => Interlocked.Exchange(ref lastReceivedTicks, DateTime.Now.Ticks);

		/// <summary>
		/// Forgets what moved on the connection: the remembered sends and the time of the last reply.
		/// </summary>
		public void Forget()
		{
			lock (sentLock)
			{
				// Old array entries are left in place; resetting sentCount alone hides them from
				// RecentSends.
				sentNext = 0;
				sentCount = 0;
			}
			// Zero means no reply yet, so LossOf reports a null receive time after this.
			Interlocked.Exchange(ref lastReceivedTicks, 0);
		}

		/// <summary>
		/// What a write or a read that has just failed tells the world: why, on which thread, and
		/// what moved on the connection last — its most recent sends, oldest first, and when the most recent
		/// reply came back.
		/// </summary>
		public ConnectionLostEventArgs LossOf(ConnectionLossKind kind, Exception error)
		{
			// The thread is the one calling LossOf, so a loss is reported from the thread whose
			// write or read failed.
			Thread thread = Thread.CurrentThread;
			// Read as one atomic step, since a 64-bit field can tear on a 32-bit process while
			// NoteReceived writes it.
			long received = Interlocked.Read(ref lastReceivedTicks);
			return new ConnectionLostEventArgs(kind, error,
				thread.Name ?? "thread " + thread.ManagedThreadId,
				DateTime.Now,
				received != 0 ? new DateTime(received) : null,
				RecentSends());
		}

		/// <summary>what the record holds, oldest first</summary>
		private List<SentCommand> RecentSends()
		{
			lock (sentLock)
			{
				// The copy is made under the lock so the list handed out cannot change while a
				// later send is noted.
				var oldestFirst = new List<SentCommand>(sentCount);
				for (int i = 0; i < sentCount; i++)
					oldestFirst.Add(sent[(sentNext - sentCount + i + RecentSendCount) % RecentSendCount]);
				return oldestFirst;
			}
		}
	}
}
