/*
 * Measures round-trip latency to each game server in a list and reports averaged results in a
 * battle request. Start registers this component with LobbyNet and Net and asks for the server
 * list. ReceiveGameServers builds the targets and starts the shared stopwatch, Update sends
 * timestamped pings, and the handler turns echoed timestamps into samples.
 */
using Common.Game;
using static Common.Game.Protocol.GS2C;
using static Common.Lobby.Protocol.C2L;
using static Common.Lobby.Protocol.L2C;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using UnityEngine;

namespace GameClient.Network
{
	public class Pinger : MonoBehaviour
	{
		class Pingee
		{
			public IPEndPoint address;
			public ulong longAddr;
			public int sent;
			public List<int> pings = new List<int>();
		};

		private List<Pingee> pingees;
		private Stopwatch timer;
		private long nextPingTime;

		public void ReceiveGameServers(GetGameServersResult result)
		{
			pingees = new List<Pingee>();

			for (int i = 0; i < result.ips.Length; ++i)
			{
				// Each packed value keeps the address above its low 16 bits and the port in them,
				// so (addr << 16) | 7777 yields port 7777.
				pingees.Add(new Pingee
				{
					address = new IPEndPoint((long)(result.ips[i] >> 16), (int)(result.ips[i] & 0xffff)),
					longAddr = result.ips[i],
				});
			}
			timer.Start();
		}

		public void AddPings(ToBattle request)
		{
			var longAddrs = new List<ulong>();
			var pings = new List<int>();
			foreach (var pingee in pingees ?? new List<Pingee>())
			{
				if (pingee.pings.Count >= 2)
				{
					// The first sample is skipped, hence the two-sample minimum; samples 120, 40,
					// 60 give (40 + 60) / 2 = 50, truncated by integer division.
					int latencySum = pingee.pings.Skip(1).Sum();
					longAddrs.Add(pingee.longAddr);
					pings.Add(latencySum / (pingee.pings.Count - 1));
				}
			}
			request.pingAddr = longAddrs.ToArray();
			request.pingMs = pings.ToArray();
		}

		void Start()
		{
			timer = new Stopwatch();

			LobbyNet.instance.pinger = this;
			Net.instance.pingHandler = (addr, ping) =>
			{
				var pingee = pingees.Find(p => p.address.Equals(addr));
				if (pingee == null)
					return;
				// The sample is the current stopwatch time minus the timestamp echoed back.
				pingee.pings.Add((int)(timer.ElapsedMilliseconds - ping.timestamp));
			};

			ClientMonitor.logger.Log(Common.Debug.LogTag.DEBUG, "request game servers");
			LobbyNet.instance.GetGameServers();
		}

		void OnDestroy()
		{
			LobbyNet.instance.pinger = null;
			Net.instance.pingHandler = null;
		}

		void Update()
		{
			if (pingees == null)
				return;

			if (timer.ElapsedMilliseconds > nextPingTime)
			{
				foreach (var pingee in pingees)
				{
					// Each server gets at most 11 pings, with one round every 5000 ms.
					if (pingee.sent > 10)
						continue;
					Net.instance.SendPing(pingee.address, timer.ElapsedMilliseconds);
					++pingee.sent;
				}
				nextPingTime = timer.ElapsedMilliseconds + 5000;
			}
		}
	}
}
