/*
 * Collects per-session performance data, a ring of recent pings and a wrap-around history of
 * client samples, and renders it as text. Reports maps a session key to a Report, and its PackJSON
 * asks each Report for the entries newer than sinceTime. Each History array takes its length from
 * HistorySize when it is built, and Report.PackJSON indexes it modulo the current HistorySize, so
 * the two have to agree.
 */
using System.Collections.Generic;
using System.Text;

using ES;

namespace Common.Game {
	public static class Performance {
		/// <summary>
		/// Read when each History is constructed and again for every modulo in Report.PackJSON;
		/// changing it after histories exist makes the index range disagree with the array length.
		/// </summary>
		public static uint HistorySize = 90;

		public class History<S> where S : struct {
            public S[] samples;

            public History() {
                samples = new S[HistorySize];
            }
		}

        public class Reports {
            public class Report {
                public string name;

                /// <summary>
                /// Ring buffer of the 20 latest pings; slots that were never written keep time 0.
                /// </summary>
                private Ping[] pings;
				private int pingIdx;

				public History<ClientSample> history;
				/// <summary>
				/// Nothing in this class advances it; PackJSON treats it as one past the newest
				/// sample index, with sample n stored in slot n % HistorySize.
				/// </summary>
				public uint lastHistory;

				public Report(string name) {
                    this.name = name;
                    pings = new Ping[20];
					pingIdx = 0;
					history = new History<ClientSample>();
					lastHistory = 0;
				}

                /// <summary>
                /// The index moves before the write, so the first ping lands in slot 1, slot 0 is
                /// filled on the 20th call, and the 21st call overwrites slot 1.
                /// </summary>
                public void AddPing(int time, int ping) {
					pingIdx = (pingIdx + 1) % pings.Length;
					pings[pingIdx].time = time;
					pings[pingIdx].ping = ping;
				}

                /// <summary>
                /// Keys are unquoted and every entry ends with a comma, so the output is
                /// JavaScript-object style rather than strict JSON.
                /// </summary>
                public string PackJSON(int sinceTime) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("\tname:'" + name + "',\n");
                    sb.Append("\tping:[\n");
					// Pings come out in slot order, not time order; unused slots (time 0) are
					// dropped whenever sinceTime is 0 or more.
					foreach (var ping in pings) {
						if (ping.time > sinceTime) {
							sb.Append("\t\t{" +
								"ts:" + ping.time + "," +
								"ping:" + ping.ping +
								"},\n");
						}
					}
					sb.Append("\t],\n");

					{
						// A negative sinceTime casts to a very large from; the clamp below resets
						// it only once lastHistory reaches HistorySize, and otherwise no samples
						// are emitted.
						uint from = (uint)sinceTime, to;

						// Hard to explain but basically we need to display up to lastHistory, but if the time given
						// is within the HistorySize from the end, we need to start at lastHistory - HistorySize so
						// that we can fully wrap around and get the same data at the end without hitting old data
						if (sinceTime % HistorySize < lastHistory % HistorySize) {
							to = lastHistory;
						} else {
							to = lastHistory;
						}
						// lastHistory - HistorySize is unsigned, so the test only applies once
						// lastHistory has reached HistorySize.
						if (lastHistory >= HistorySize && sinceTime <= lastHistory - HistorySize) {
							from = lastHistory - HistorySize + 1;
						}

						sb.Append("\tclient_last_time:" + lastHistory + ",\n");
						sb.Append("\tclient:[\n");
						// The range is half-open, so the sample numbered lastHistory itself is not
						// printed.
						for (uint i = from; i < to; i++) {
							var samp = i % HistorySize;
							sb.Append("\t\t{" +
								"time:" + history.samples[samp].time + "," +
                                "real:" + history.samples[samp].realTime + "," +
								"lead:" + history.samples[samp].gsLead + "," +
								"lastRecv:" + history.samples[samp].lastRecevied + "," +
								"usedMem:" + history.samples[samp].usedMemoryMB + "," +
								"unusedMem:" + history.samples[samp].unusedMemoryMB + "," +
								"reservedMem:" + history.samples[samp].reservedMemoryMB +
								"},\n");
						}
						sb.Append("\t],\n");
					}

                    return sb.ToString();
                }
            }

            /// <summary>
            /// Keyed by session; passing an existing key to AddSession replaces the old report and
            /// its history.
            /// </summary>
            public Dictionary<ulong, Report> reports;

            public Reports() {
                reports = new Dictionary<ulong, Report>();
            }

			public void AddSession(ulong sessionKey, string name) {
				reports[sessionKey] = new Report(name);
			}

            public void DelSession(ulong sessionKey) {
                reports.Remove(sessionKey);
            }

            public string PackJSON(int sinceTime) {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\n");
                foreach(var kvp in reports) {
                    // Each session key becomes an unquoted numeric key wrapping that report's
                    // fields.
                    sb.Append(kvp.Key + ":{\n");
                    sb.Append(kvp.Value.PackJSON(sinceTime));
                    sb.Append("},\n");
                }
                sb.Append("}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each Size value is the field's width in the packed form; Protocol.Init binds the by-ref
        /// pack and unpack actions for this struct.
        /// </summary>
        public struct ClientSample {
            [Size(7)] public int gsLead;
            [Size(20)] public int time;
            [Size(24)] public long realTime;
            [Size(20)] public int lastRecevied;
            [Size(14)] public uint usedMemoryMB;
            [Size(14)] public uint unusedMemoryMB;
            [Size(14)] public uint reservedMemoryMB;
        }

        public struct Mispredict {
			public int time;
		}

        public struct Ping {
            public int time;
            public int ping;
        }
	}
}
