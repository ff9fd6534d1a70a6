using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmailSentry.Tests
{
	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<Service> { }

	/// <summary>The stand-in service on 127.0.0.1:8643, where App.config points ConfigURL.</summary>
	public sealed class Service : IDisposable
	{
		public const string Url = "http://127.0.0.1:8643/";
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "emailsentry-" + Guid.NewGuid().ToString("N"));
		public readonly List<string> Output = new List<string>();
		private readonly Process process;

		public Service()
		{
			Directory.CreateDirectory(Dir);
			string sRoot = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(sRoot, "EmailSentry.slnx")))
				sRoot = Path.GetDirectoryName(sRoot);
			process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(sRoot, "stubs", "Service", "bin", "Debug", "net10.0", "Service.dll") + "\" 8643 \"" + Dir + "\"") {
				UseShellExecute = false, RedirectStandardOutput = true });
			process.OutputDataReceived += (s, e) => { lock (Output) Output.Add(e.Data); };
			process.BeginOutputReadLine();
			// it says so once it listens
			for (int i = 0; i < 200 && Output.Count == 0; i++)
				Thread.Sleep(100);
		}

		/// <summary>A fresh DATADIR: this configuration (ASKURL and LOGESRESULTURL pointing here) and these answers.</summary>
		public void Reset(string sConfig, string sAnswers)
		{
			foreach (string sFile in Directory.GetFiles(Dir))
				File.Delete(sFile);
			Thread.Sleep(200); // the last test's output still on its way
			lock (Output) Output.Clear();
			Write("ESGetConfig", "<CONFIG><ASKURL>" + Url + "AskEmailSentry</ASKURL><LOGESRESULTURL>" + Url + "LogESResult</LOGESRESULTURL>" + sConfig + "</CONFIG>");
			Write("answers", sAnswers);
		}

		public void Write(string sName, string sText) { File.WriteAllText(Path.Combine(Dir, sName), sText); }

		/// <summary>The log lines, waiting a moment for the last one, which the add-in doesn't wait for.</summary>
		public string[] Log(int iCount)
		{
			string sLog = Path.Combine(Dir, "log");
			for (int i = 0; i < 50 && (!File.Exists(sLog) || File.ReadAllLines(sLog).Length < iCount); i++)
				Thread.Sleep(100);
			return File.Exists(sLog) ? File.ReadAllLines(sLog) : new string[0];
		}

		public string[] Asked() { lock (Output) return Output.Where(s => s != null && s.StartsWith("ask: ")).Select(s => s.Substring(5)).ToArray(); }

		public void Dispose()
		{
			process.Kill();
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// The one thread that runs Windows Forms, as Outlook's does: Mono hands work between windows
	/// through the thread that first used Windows Forms.
	/// </summary>
	public static class Ui
	{
		private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

		static Ui()
		{
			Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public static void Run(Action action)
		{
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim()) {
				work.Add(() => {
					try { action(); } catch (Exception e) { error = e; }
					done.Set();
				});
				Assert.True(done.Wait(60000), "Windows Forms did not finish: " + string.Join(" | ", System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Visible)));
			}
			if (error != null)
				throw error;
		}
	}

	/// <summary>A service that takes requests and never answers.</summary>
	public sealed class Silent : IDisposable
	{
		private readonly System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);

		public Silent() { listener.Start(); }

		public string Url { get { return "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/AskEmailSentry"; } }

		public void Dispose() { listener.Stop(); }
	}

	/// <summary>A service on 127.0.0.1:8644 that gives every request the same answer.</summary>
	public sealed class Answering : IDisposable
	{
		public const string Url = "http://127.0.0.1:8644/AskEmailSentry";
		private readonly System.Net.HttpListener listener = new System.Net.HttpListener();

		public Answering(string sAnswer)
		{
			listener.Prefixes.Add("http://127.0.0.1:8644/");
			listener.Start();
			new Thread(() => {
				try {
					while (true) {
						System.Net.HttpListenerContext context = listener.GetContext();
						byte[] data = System.Text.Encoding.UTF8.GetBytes(sAnswer);
						context.Response.OutputStream.Write(data, 0, data.Length);
						context.Response.Close();
					}
				} catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		public void Dispose() { listener.Close(); }
	}

	/// <summary>
	/// The add-in started as the stand-in Outlook starts it, and a person at the screen: each message
	/// box is read and closed, and each dialog is handed to Act until it returns true. By default the
	/// progress dialog is left to close by itself and the failures dialog gets Choice clicked.
	/// </summary>
	public sealed class Outlook
	{
		public const string Account = "me@home.example";
		public readonly Host Host = new Host(Account);
		/// <summary>What was shown, in order: message boxes, the failures dialog, and the progress dialog as it closed.</summary>
		public readonly List<string> Shown = new List<string>();
		public string Choice = "buttonChange";
		public formForm Dialog;
		public System.Drawing.Color Bar;
		public Func<formForm, bool> Act;
		private readonly HashSet<Form> seen = new HashSet<Form>(), done = new HashSet<Form>();

		public Outlook()
		{
			Ui.Run(() => Host.Load());
			Act = f => f.TopMost && Click(f, Choice);
		}

		public static bool Click(formForm f, string sButton)
		{
			Button button = (Button)f.Controls[sButton];
			if (!button.Visible || !button.Enabled)
				return false;
			button.PerformClick();
			return true;
		}

		public string Send(string sMail) { MailItem mail; return Send(sMail, out mail); }

		public string Send(string sMail, out MailItem mail) { mail = Host.ReadMail(sMail, Account); return Send(mail); }

		public string Send(MailItem mail)
		{
			string sResult = null;
			// Timer ticks run inside the add-in's modal dialogs, as a person's clicks do.
			Ui.Run(() => {
				using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
					timer.Tick += (s, e) => Watch();
					timer.Start();
					sResult = Host.Send(mail);
				}
			});
			return sResult;
		}

		private void Watch()
		{
			foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) {
				if (!form.Visible)
					continue;
				formForm f = form as formForm;
				if (f == null) {
					if (seen.Add(form))
						Shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
					form.Close();
					continue;
				}
				if (seen.Add(f)) {
					if (f.TopMost) {
						Dialog = f;
						Bar = f.Controls["progressbarPB"].ForeColor;
						Shown.Add(f.richtextboxTB.Text);
					} else {
						f.FormClosing += (s, e) => Shown.Add(f.richtextboxTB.Text);
					}
				}
				if (!done.Contains(f) && Act(f))
					done.Add(f);
			}
		}
	}
}
