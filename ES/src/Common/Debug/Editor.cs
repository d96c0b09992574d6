/*
 * Publishes table sets over the debug web server: each registered name gets handlers that return
 * the set's data or description, and editable names also get update, add and delete handlers that
 * pass the request text to the set. A post hook can wrap the work of each handler. The class also
 * tracks a selected entity, which the /select/ handler sets and which is copied into a response
 * header. Static helpers save a typed set to a file and load it back.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace Common.Debug
{
	public class Editor
	{
		public AutoServer.Server www;
		ES.Monitor monitor;

		public ulong SelectedEntity { get; private set; }

		public Editor(AutoServer.Server www, ES.Monitor monitor)
		{
			this.www = www;
			this.monitor = monitor;
			// Starting at 1 makes SetSelected(0) count as a change, so the header is written for
			// entity 0 from the start.
			SelectedEntity = 1;
			SetSelected(0);
			www.AddHandler("/select/", (request) =>
			{
				SetSelected(ulong.Parse(request));
				return "";
			});
		}

		public void AddTableSetView(string name, Func<ES.ITableSet> ts)
		{
			AddTableSetView(name, ts, (req, f) => f(req));
		}

		public void AddTableSetView(string name, Func<ES.ITableSet> ts, Func<string, Func<string, string>, string> postHook)
		{
			// ts is called on every request, so each response reflects the current set; data2 and
			// desc2 return the same output as data and desc.
			www.AddHandler("/" + name + "/data/", (request) => { return postHook(request, (r) => ts().PackJSON()); });
			www.AddHandler("/" + name + "/desc/", (request) => { return postHook(request, (r) => ts().PackDescJSON()); });
			www.AddHandler("/" + name + "/data2/", (request) => { return postHook(request, (r) => ts().PackJSON()); });
			www.AddHandler("/" + name + "/desc2/", (request) => { return postHook(request, (r) => ts().PackDescJSON()); });
		}

		public void AddTableSetEdit(string name, Func<ES.ITableSet> ts)
		{
			AddTableSetEdit(name, ts, (req, f) => f(req));
		}

		public void AddTableSetEdit(string name, Func<ES.ITableSet> ts, Func<string, Func<string, string>, string> postHook)
		{
			AddTableSetView(name, ts, postHook);
			www.AddHandler("/" + name + "/update/", (request) => 
				{ 
					return postHook(request, (r) => Edit(r, ts().ApplyEditorUpdate));
				});
			www.AddHandler("/" + name + "/add/", (request) => 
				{ 
					return postHook(request, (r) => Edit(r, ts().ApplyEditorAdd));
				});
			www.AddHandler("/" + name + "/del/", (request) => 
				{
					return postHook(request, (r) => Edit(r, ts().ApplyEditorDelete));
				});
		}

		string Edit(string request, Func<string, string> f)
		{
			return f(request);
		}

		public void SetSelected(ulong id)
		{
			if (SelectedEntity != id)
			{
				SelectedEntity = id;
				www.headers["X-SelectedEntity"] = SelectedEntity.ToString();
			}
		}

		public static void Save<T>(ES.TableSet<T> tableset, string fn) where T : class, new()
		{
			using (var writer = new StreamWriter(File.Open(fn, FileMode.Create)))
			{
				writer.Write(tableset.PackJSON());
			}
		}

		public static void Load<T>(ES.TableSet<T> tableset, string fn) where T : class, new()
		{
			var filedata = File.ReadAllLines(fn);
			tableset.Reset();
			tableset.UnpackJSON(filedata);
			tableset.Version++;
		}
	}
}
