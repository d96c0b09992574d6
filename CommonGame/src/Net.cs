/*
 * Client-side UDP link to the game server over one non-blocking socket. Each packet starts with a
 * 64-bit session key, where 0 marks a ping, followed by an 8-bit message id that chooses the
 * incoming stack. Update, on the receiving thread, drains the socket and releases delayed packets.
 * Send uses its own packer, and the delayed send list is shared under DelayedLockObject. fakeLag,
 * fakeJitter and fakeLoss simulate a poor network in both directions. SetServer must run before
 * Send, so that packets carry the right key and address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using ES;
using Common.Debug;
using static Common.Game.Protocol.GS2C;

namespace Common.Game
{
	public class Net
	{
		public static Net instance;

		public ILogger log;
		/// <summary>
		/// Indexed by message id. Only ids 1 and 5 to 13 have stacks, and packets with other ids
		/// are dropped on receipt.
		/// </summary>
		public NetBufferPoolStack[] incoming;
		public IPEndPoint ServerAddress { get; private set; }
		public ulong UserID { get; private set; }
		public ulong MatchID { get; private set; }
		public ulong SessionKey { get; private set; }		
		public bool Failed { get; private set; }

		public void SetServer(string address, ulong sessionKey, ulong userID, ulong matchID)
		{
			UserID = userID;
			MatchID = matchID;
			SessionKey = sessionKey;

			string[] address_arr = address.Split(':');		
			// The address has the form host:port, and the first IPv4 address found is used. First
			// throws if the host has none, and a missing port makes the index fail.
			var ipAddress = (from h in Dns.GetHostAddresses(address_arr[0]) where h.AddressFamily == AddressFamily.InterNetwork select h).First();
			ServerAddress = new IPEndPoint(ipAddress, int.Parse(address_arr[1]));
			Failed = false;
			log.Trace(LogTag.NETWORK, "GameServer address for session " + sessionKey + " set to " + address);
			
			timer.Start();
			// Clears packets queued from an earlier session so they are not read as belonging to
			// the new one.
			incoming[5].Clear();
			incoming[7].Clear();
			incoming[6].Clear();
			incoming[8].Clear();
			incoming[9].Clear();
			incoming[10].Clear();
			incoming[11].Clear();
			incoming[1].Clear();
			incoming[12].Clear();
			incoming[13].Clear();
		}

		public void ResetServer()
		{
			UserID = 0;
			MatchID = 0;
			SessionKey = 0;
			ServerAddress = new IPEndPoint(IPAddress.Any, 0);
			Failed = false;

			// Send may add to these lists from another thread, hence the lock.
			lock (DelayedLockObject)
			{
				delayedSentPackets.Clear();
				delayedRecvPackets.Clear();
			}
		}

		public Action<IPEndPoint, Ping> pingHandler = null;

		System.Random rng = new System.Random();
		/// <summary>
		/// fakeLag and fakeJitter are milliseconds, and fakeLoss is a percentage. With lag 100 and
		/// jitter 20, each packet is delayed by 80 to 120 ms.
		/// </summary>
		public static int fakeLag = 0;
		public static int fakeJitter = 0;
		public static int fakeLoss = 0;
		public static int fakeLossMaxSequence = 1;
		/// <summary>
		/// This counter is shared by receiving and sending, so one loss burst can span both
		/// directions.
		/// </summary>
		private static int fakeLossCurrentSequenceLeft = 0;

		protected Stopwatch timer = new Stopwatch();
		
		private struct DelayedPacket { public long time; public byte[] data; public int size;}

		private Protocol.C2GS.Ping pingPacket = new Protocol.C2GS.Ping();
		/// <summary>
		/// Separate packers for the receiving thread and the sending thread, so the two never share
		/// packing state.
		/// </summary>
		private BitPacker mainThreadPacker = BitPacker.EmptyPacker;
		private BitPacker matchThreadPacker = BitPacker.EmptyPacker;
		private NetBufferPool bufferPool;
		private Socket socket;
		private EndPoint recvFromAddr;
		private List<DelayedPacket> delayedRecvPackets;
		private List<DelayedPacket> delayedSentPackets;
		private object DelayedLockObject = new object();

		public Net()
		{
			bufferPool = new NetBufferPool();
			incoming = new NetBufferPoolStack[14];
			incoming[5] = new NetBufferPoolStack(bufferPool);
			incoming[7] = new NetBufferPoolStack(bufferPool);
			incoming[6] = new NetBufferPoolStack(bufferPool);
			incoming[8] = new NetBufferPoolStack(bufferPool);
			incoming[9] = new NetBufferPoolStack(bufferPool);
			incoming[10] = new NetBufferPoolStack(bufferPool);
			incoming[11] = new NetBufferPoolStack(bufferPool);
			incoming[1] = new NetBufferPoolStack(bufferPool);
			incoming[12] = new NetBufferPoolStack(bufferPool);
			incoming[13] = new NetBufferPoolStack(bufferPool);
			delayedRecvPackets = new List<DelayedPacket>();
			delayedSentPackets = new List<DelayedPacket>();
		}

		public void Kill()
		{
			if (socket != null)
				socket.Close();
		}

		public void Start()
		{
			ServerAddress = new IPEndPoint(IPAddress.Any, 0);
			recvFromAddr = new IPEndPoint(IPAddress.Any, 0);
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Blocking = false;
			IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, 5056);
			// Tries ports upward from 5056, up to 1000 of them, and keeps the first that binds.
			for (int p = 0; p < 1000; ++p)
			{
				try
				{
					socket.Bind(localEndPoint);
				}
				catch
				{
					localEndPoint.Port++;
					continue;
				}
				
				break;
			}
			log.Log(LogTag.NETWORK, "UDP socket bound to " + localEndPoint.ToString());
		}

		private void ReceiveIncomingPacket()
		{
			try
			{
				byte[] buffer = bufferPool.Take();
				int size;
				try
				{
					size = socket.ReceiveFrom(buffer, ref recvFromAddr);
				}
				catch (SocketException ex)
				{
					log.Error(LogTag.NETWORK, "Network socket error: " + ex);
					return;
				}

				try
				{
					// Only the key and id, 9 bytes in all, are read here to route the packet. The
					// rest is left for the stack's reader.
					mainThreadPacker.Reset(buffer, 0, 9);
					ulong sessionKey = mainThreadPacker.UnpackUInt64(64);
					// Pings are handed to the handler whole, and their buffer goes straight back
					// to the pool.
					if (sessionKey == 0)
					{
						mainThreadPacker.Reset(buffer, 0, size);
						if (pingHandler != null)
							pingHandler((IPEndPoint)recvFromAddr, Protocol.GS2C.Unpack<Ping>(mainThreadPacker));
						bufferPool.Put(buffer);
					}
					else if (sessionKey == SessionKey)
					{
						// With a loss rate of 5, each packet has a 5 percent chance to start a
						// burst of 1 to fakeLossMaxSequence dropped packets.
						if (fakeLoss > 0)
						{
							if (fakeLossCurrentSequenceLeft == 0 && rng.NextDouble() * 100 < fakeLoss)
								fakeLossCurrentSequenceLeft = 1 + (int)(fakeLossMaxSequence * rng.NextDouble());

							if (fakeLossCurrentSequenceLeft > 0)
							{
								bufferPool.Put(buffer);
								--fakeLossCurrentSequenceLeft;
								return;
							}
						}

						byte id = mainThreadPacker.UnpackByte(8);
						if (id >= incoming.Length || incoming[id] == null)
						{
							bufferPool.Put(buffer);
							return;
						}

						// The buffer now belongs to the stack or the delay list and is not
						// returned to the pool here.
						if (fakeLag + fakeJitter == 0)
							incoming[id].Push(buffer);
						else
							delayedRecvPackets.Add(new DelayedPacket()
							{
								time = timer.ElapsedMilliseconds + (long)(fakeLag + fakeJitter * (1.0 - 2 * rng.NextDouble())),
								size = size,
								data = buffer
							});
					}
					else
						bufferPool.Put(buffer);
				}
				catch (Exception e)
				{
					log.Error(LogTag.NETWORK, "Exception when parsing incoming packet from=" + (IPEndPoint)recvFromAddr + ", size=" + size + ", exception=" + e);
				}
			}
			catch (SocketException ex)
			{
				log.Error(LogTag.NETWORK, "Network socket error: " + ex);
			}
		}

		private void ProcessDelayedPackets(List<DelayedPacket> list, Action<DelayedPacket> f)
		{
			if (list.Count == 0)
				return;

			long t = timer.ElapsedMilliseconds;

			// Walks backwards so RemoveAt does not skip entries. Packets due in the same call are
			// released in reverse list order.
			for (int i = list.Count - 1; i >= 0; --i)
			{
				if (t >= list[i].time)
				{
					f(list[i]);
					list.RemoveAt(i);
				}
			}
		}

		public void Update()
		{
			while (socket.Available > 0)
				ReceiveIncomingPacket();

			ProcessDelayedPackets(delayedRecvPackets, delayed =>
			{
				mainThreadPacker.Reset(delayed.data, 0, delayed.size);
				// The session key was already checked on receipt, so it is skipped to reach the
				// id.
				mainThreadPacker.Skip(64);
				byte id = mainThreadPacker.UnpackByte(8);
				incoming[id].Push(delayed.data);
			});

			lock (DelayedLockObject)
			{
				ProcessDelayedPackets(delayedSentPackets, delayed =>
				{
					// After a security failure, queued packets are no longer sent.
					if (Failed)
						return;

					try
					{
						socket.SendTo(delayed.data, delayed.size, SocketFlags.None, ServerAddress);
					}
					catch (System.Security.SecurityException e)
					{
						log.Error(LogTag.NETWORK, "sending to " + ServerAddress + " security fail: " + e);
						// Only a security exception stops all later sends, until SetServer or
						// ResetServer clears Failed. Other errors are only logged.
						Failed = true;
					}
					catch (Exception ex)
					{
						log.Warning(LogTag.NETWORK, "sending " + delayed.size + " bytes to " + ServerAddress + " failed: " + ex);
					}

					bufferPool.Put(delayed.data);
				});
			}
		}

		public void SendPing(IPEndPoint addr, long ts)
		{
			if (Failed)
				return;

			pingPacket.timestamp = ts;
			byte[] buffer = bufferPool.Take();

			try
			{
				mainThreadPacker.Reset(buffer);
				// A zero key marks the packet as a ping, as ReceiveIncomingPacket expects.
				mainThreadPacker.PackUInt64(0, 64);
				pingPacket.Pack(mainThreadPacker);
				socket.SendTo(buffer, mainThreadPacker.Length, SocketFlags.None, addr);
			}
			catch (System.Security.SecurityException e)
			{
				log.Warning(LogTag.NETWORK, "sending ping to " + addr + " security fail: " + e);
			}
			catch (Exception e)
			{
				log.Warning(LogTag.NETWORK, "sending ping to " + addr + " failed: " + e);
			}
			finally
			{
				bufferPool.Put(buffer);
			}
		}

		/// <summary>
		/// The pack callback writes the message after the session key. The packed length is
		/// returned even when fake loss drops the packet.
		/// </summary>
		public Int32 Send(Action<BitPacker> pack)
		{
			if (Failed)
				return 0;

			byte[] buffer = bufferPool.Take();
			matchThreadPacker.Reset(buffer);
			matchThreadPacker.PackUInt64(SessionKey, 64);
			pack(matchThreadPacker);

			if (fakeLoss > 0)
			{
				if (fakeLossCurrentSequenceLeft == 0 && rng.NextDouble() * 100 < fakeLoss)
					fakeLossCurrentSequenceLeft = 1 + (int)(fakeLossMaxSequence * rng.NextDouble());
				if (fakeLossCurrentSequenceLeft > 0)
				{
					--fakeLossCurrentSequenceLeft;
					return matchThreadPacker.Length;
				}
			}

			if (fakeLag + fakeJitter == 0)
			{
				try
				{
					socket.SendTo(buffer, matchThreadPacker.Length, SocketFlags.None, ServerAddress);
				}
				catch (System.Security.SecurityException e)
				{
					log.Error(LogTag.NETWORK, "sending to " + ServerAddress + " security fail: " + e);
					Failed = true;
				}
				catch (Exception ex)
				{
					log.Warning(LogTag.NETWORK, "sending " + matchThreadPacker.Length + " bytes to " + ServerAddress + " failed: " + ex);
				}

				bufferPool.Put(buffer);
			}
			else
			{
				lock (DelayedLockObject)
				{
					// The buffer passes to the delayed list, and Update returns it to the pool
					// after sending.
					delayedSentPackets.Add(new DelayedPacket()
					{
						time = timer.ElapsedMilliseconds + (long)(fakeLag + fakeJitter * (1.0 - 2 * rng.NextDouble())),
						size = matchThreadPacker.Length,
						data = buffer
					});
				}
			}
			return matchThreadPacker.Length;
		}

		public Int32 Send(Protocol.C2GS.Message msg)
		{
			return Send(msg.Pack);
		}
	}
}
