/*
 * Keeps log records in a fixed-size ring buffer and serves them over the debug web server. Callers
 * add records through the level methods, which capture a stack trace for errors and fatal records
 * and drop any record whose level is greater than minLevel. Each stored record gets a running id.
 * PackJson walks the ring from oldest to newest, filters the records and formats them either as
 * object literals or as analytics entries. ThreadSafeLogger serializes adds, reads and clearing
 * with one lock.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Common.Debug
{

public class Logger : ILogger
{
	private readonly int BufferSize;

	public struct LogRecord
	{
		public ulong id;
		public LogLevel level;
		public LogTag tag;
		public int time;
		public DateTime timeStamp;
		public int threadId;
		public ulong entity;
		public string message;
		public string stackTrace;
	}

	public ES.Monitor monitor { get; set; }

	public Action OnFatalError;

	
	// fields
	protected LogRecord[] records;
	/// <summary>
	/// lastRecord is the next slot to write, and once count equals BufferSize it is also the oldest
	/// record; id is the value the next stored record will get.
	/// </summary>
	protected int lastRecord;
	protected ulong id;
	protected int count;

	public ulong LastID
	{
		get 
		{
			return id;
		}
	}

	public bool IsFatalReceived
	{
		get;
		private set;
	}

	public LogLevel minLevel = LogLevel.Trace;

	public Logger(int bufferSize = 20000)
	{
		BufferSize = bufferSize;
		records = new LogRecord[BufferSize];
	}

	// external methods
	
	public virtual void Add(LogLevel level, LogTag type, string message, ulong entity = 0)
	{
		Add(level, type, message, (level == LogLevel.Error || level == LogLevel.Fatal)? GetStack() : string.Empty, entity);
	}

	public virtual void Add(LogLevel level, LogTag type, string message, string stackTrace, ulong entity = 0)
	{
		// A filtered record uses no slot and no id.
		if (level > minLevel)
		{
			return;
		}
		records[lastRecord].id = id;
		records[lastRecord].tag = type;
		records[lastRecord].level = level;
		records[lastRecord].time = (monitor != null) ? monitor.time : 0;
		records[lastRecord].timeStamp = DateTime.Now;
		records[lastRecord].entity = entity;
		records[lastRecord].threadId = Thread.CurrentThread.ManagedThreadId;
		records[lastRecord].message = message;
		records[lastRecord].stackTrace = stackTrace;
		id++;
		// Example with BufferSize 3: after four adds, lastRecord is 1 and count is 3, so slot 0
		// holds the newest record and slot 1 the oldest.
		lastRecord++;
		count = Math.Min(count + 1, BufferSize);
		if (lastRecord == BufferSize)
		{
			lastRecord = 0;
		}
	}
	
	public virtual void Log(LogTag type, string message, ulong entity = 0)
	{
		Add(LogLevel.Info, type, message, entity);
	}

	public virtual void Trace(LogTag type, string message, ulong entity = 0)
	{
		Add(LogLevel.Trace, type, message, entity);
	}

	public virtual void Warning(LogTag type, string message, ulong entity = 0)
	{
		Add(LogLevel.Warning, type, message, entity);
	}

	public virtual void Error(LogTag type, string message, ulong entity = 0)
	{
		Add(LogLevel.Error, type, message, entity);
	}

	public virtual void Fatal(LogTag type, string message, ulong entity = 0)
	{
		// The flag is set before Add, so it stays set even if minLevel filters the record out;
		// OnFatalError runs after the record is stored.
		IsFatalReceived = true;
		Add(LogLevel.Fatal, type, message, entity);
		if (OnFatalError != null)
		{
			OnFatalError();
		}
	}

	// output methods
	
	private string PackJson(Func<LogRecord, bool> f, Func<int, string> format)
	{
		var buffer = new StringBuilder();
		// When the ring is full, reading runs from lastRecord to the end and then from 0, so
		// records come out oldest first; before that, the filled slots are 0 to lastRecord-1.
		// After Clear, count and lastRecord are 0, so nothing is emitted even though old entries
		// remain in the array.
		if (count == BufferSize)
		{
			for (int i = lastRecord; i < BufferSize; i++)
			{
				if (f(records[i]))
				{
					buffer.Append("\t" + format(i) + "\n");
				}
			}
		}
		for (int i = 0; i < lastRecord; i++)
		{
			if (f(records[i]))
			{
				buffer.Append("\t" + format(i) + "\n");
			}
		}
		return buffer.ToString();
	}

	protected string PackJson(Func<LogRecord, bool> f)
	{
		return "[" + PackJson(f, FormatJsonString) + "]";
	}

	private string FormatJsonString(int idx)
	{
		// Keys are unquoted and every record ends with a comma; message and stack go through
		// CleanForJSON, while tag and level are written as integers.
		return string.Format("{{id:{0}, message:\"{1}\", tag:{2}, level:{3}, entity:{4}, time:{5}, timeStamp:\"{6}\", threadId:{7}, stackTrace:\"{8}\"}},",
			records[idx].id, 
			Utility.CleanForJSON(records[idx].message), 
			(int)records[idx].tag, 
			(int)records[idx].level, 
			records[idx].entity,
			records[idx].time,
			records[idx].timeStamp.ToString("dd-MM-yyyy HH:mm:ss.fff"),
			records[idx].threadId,
			Utility.CleanForJSON(records[idx].stackTrace));
	} 

	public string PackAnalytics(ulong lastKey, string extraData)
	{
		// Keeps records from lastKey on whose level is at most Error; unlike the protected
		// overload, the result is not wrapped in brackets.
		return PackJson((r) => (r.id >= lastKey && r.level <= LogLevel.Error), 
				idx => FormatAnalytics(idx, extraData));
	}

	private string FormatAnalytics(int idx, string extraData)
	{
		// extraData is inserted as raw text between time and stack, so it must be empty or end
		// with a comma; the time is converted to UTC and written in sortable form with a Z suffix.
		return string.Format("{{\"error\":\"{0}\",\"time\":\"{1}\",{3}\"stack\":\"{2}\"}}",
			records[idx].message.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\"", "\\\""),
			records[idx].timeStamp.ToUniversalTime().ToString("s") + "Z",
			records[idx].stackTrace.Replace("\\", "/").Replace("\n", "\\n").Replace("\r", string.Empty),
			extraData);
	}

	protected string PackDesc()
	{
		var buffer = new StringBuilder();
		buffer.Append("{\n");
		buffer.Append("tag_values:{\n");
		foreach (var tag in Enum.GetValues(typeof(LogTag)))
		{
			buffer.AppendFormat("{0}:'{1}',", (int)tag, tag);
		}
		buffer.Append("},\n");
		buffer.Append("level_values:{\n");
		foreach (var level in Enum.GetValues(typeof(LogLevel)))
		{
			buffer.AppendFormat("{0}:'{1}',", (int)level, level);
		}
		buffer.Append("},\n");
		buffer.Append("}");
		return buffer.ToString();
	}

	private string GetStack()
	{
		var fullStack = Environment.StackTrace;
		int index = 0;
		// Skips the first five lines of the trace text, with each IndexOf moving past one newline.
		for (int i = 0; i < 5; i++)
		{
			index = fullStack.IndexOf('\n', index)+1;
		}
		return fullStack.Substring(index);
	}

	public void Clear()
	{
		lastRecord = 0;
		id = 0UL;
		count = 0;
	}
	
	// www
	
	public virtual void InitWWW(AutoServer.Server www)
	{
		www.AddHandler("/log/data/", (req) =>
			{
				// An empty request returns every stored record; otherwise only records with ids at
				// or above the given number are returned.
				ulong lastKey = (req == "")? 0 : ulong.Parse(req);
				return PackJson((r) => r.id >= lastKey);
			});

		www.AddHandler("/log/time/", (req) =>
			{
				// The request must hold at least two newline-separated integers, which form an
				// inclusive range of monitor time.
				var args = req.Split('\n');
				var fromTime = int.Parse(args[0]);
				var toTime = int.Parse(args[1]);
				return PackJson((r) => r.time >= fromTime && r.time <= toTime);
			});
		
		www.AddHandler("/log/desc/", (req) =>
			{ 
				return PackDesc();
			});

		www.AddHandler("/log/clear/", (req) =>
			{
				Clear();
				return "clear";
			});
	}
}

public class ThreadSafeLogger : Logger
{
	private readonly object lockObject = new object();
	public ThreadSafeLogger() : base(20000){}
	

	/// <summary>
	/// The lock is reentrant, so this overload does not block while it holds the lock and the base
	/// method calls the virtual five-argument Add below.
	/// </summary>
	public override void Add(LogLevel level, LogTag type, string message, ulong entity = 0)
	{
		lock (lockObject)
		{
			base.Add(level, type, message, entity);
		}
	}

	public override void Add(LogLevel level, LogTag type, string message, string stackTrace, ulong entity = 0)
	{
		lock (lockObject)
		{
			base.Add(level, type, message, stackTrace, entity);
		}
	}

	public override void InitWWW(AutoServer.Server www)
	{
		www.AddHandler("/log/data/", (req) =>
			{
				// Parsing happens outside the lock and only the walk of the ring holds it, so a
				// concurrent Add cannot move lastRecord or count in the middle of the walk.
				ulong lastKey = (req == "")? 0UL : ulong.Parse(req);

				lock (lockObject)
				{
					return PackJson((r) => r.id >= lastKey);
				}
			});

		www.AddHandler("/log/time/", (req) =>
			{
				var args = req.Split('\n');
				var fromTime = int.Parse(args[0]);
				var toTime = int.Parse(args[1]);

				lock (lockObject)
				{
					return PackJson((r) => r.time >= fromTime && r.time <= toTime);
				}
			});
		
		www.AddHandler("/log/desc/", (req) =>
			{ 
				lock (lockObject)
				{
					return PackDesc();
				}
			});

		www.AddHandler("/log/clear/", (req) =>
			{
				lock (lockObject)
				{
					Clear();
				}
				return "clear";
			});
	}
}

} // namespace Debug
