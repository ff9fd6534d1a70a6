// Stand-in Outlook: it loads the add-in as the Office runtime does (Initialize,
// InitializeDataBindings, FinishInitialization), and for each mail file raises ItemSend as Outlook
// does when the user clicks Send, then prints what became of the mail.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Forms = System.Windows.Forms;

namespace StandIn
{
	public class Host : Application, IServiceProvider
	{
		public bool Quitting { get; private set; }

		public Host(string sAccount) : base(sAccount) { }

		public object GetService(Type serviceType) { return serviceType == typeof(Application) ? this : null; }

		public override void Quit() { Quitting = true; }

		/// <summary>Creates the add-in and starts it as the Office runtime does.</summary>
		public IEntryPoint Load()
		{
			IEntryPoint addIn = new EmailSentry.RalteVan(new Factory(), this);
			addIn.Initialize();
			addIn.InitializeDataBindings();
			addIn.FinishInitialization();
			return addIn;
		}

		/// <summary>Clicks Send: "sent", "not sent" or "deleted".</summary>
		public string Send(MailItem mail)
		{
			bool bCancel = SendItem(mail);
			return mail.Deleted ? "deleted" : bCancel ? "not sent" : "sent";
		}

		/// <summary>
		/// A mail file: From, To, Cc, Bcc and Subject lines, a blank line, the body. From defaults
		/// to the account.
		/// </summary>
		public static MailItem ReadMail(string sText, string sAccount)
		{
			MailItem mail = new MailItem { SenderEmailAddress = sAccount, Subject = "", Body = "" };
			string[] asLines = sText.Replace("\r\n", "\n").Split('\n');
			int i = 0;
			for (; i < asLines.Length && asLines[i].Trim().Length > 0; i++) {
				int iColon = asLines[i].IndexOf(':');
				string sName = asLines[i].Substring(0, iColon).Trim().ToLower(), sValue = asLines[i].Substring(iColon + 1).Trim();
				int iType = Array.IndexOf(new[] { "to", "cc", "bcc" }, sName) + 1;
				if (sName == "from") mail.SenderEmailAddress = sValue;
				else if (sName == "subject") mail.Subject = sValue;
				else if (iType > 0) {
					int iPos = 0;
					foreach (AddressEntry entry in ParseList(sValue, ref iPos, false))
						mail.Recipients.Add(new Recipient(entry, iType));
				}
			}
			mail.Body = string.Join(Environment.NewLine, asLines.Skip(i + 1));
			return mail;
		}

		// Addresses are separated by ',' or ';'. "Team: a@x.example, b@y.example;" is a
		// distribution list, whose members may be lists again.
		private static List<AddressEntry> ParseList(string s, ref int i, bool bInGroup)
		{
			List<AddressEntry> list = new List<AddressEntry>();
			while (i < s.Length) {
				int j = s.IndexOfAny(new[] { ',', ';', ':' }, i);
				string sToken = (j < 0 ? s.Substring(i) : s.Substring(i, j - i)).Trim();
				char c = j < 0 ? '\0' : s[j];
				i = j < 0 ? s.Length : j + 1;
				if (c == ':') {
					list.Add(new AddressEntry(sToken, "MAPIPDL", new AddressEntries(ParseList(s, ref i, true))));
					continue;
				}
				if (sToken.Length > 0)
					list.Add(new AddressEntry(sToken, "SMTP", null));
				if (c == ';' && bInGroup)
					break;
			}
			return list;
		}

		public static string Show(MailItem mail)
		{
			return "To: " + mail.To + Environment.NewLine + "CC: " + mail.CC + Environment.NewLine + "BCC: " + mail.BCC + Environment.NewLine
				+ "Subject: " + mail.Subject + Environment.NewLine + "Sensitivity: " + mail.Sensitivity + Environment.NewLine
				+ "Body:" + Environment.NewLine + mail.Body;
		}

		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 2) {
				Console.Error.WriteLine("usage: mono Outlook.exe ACCOUNT MAILFILE...");
				return 2;
			}
			Host host = new Host(args[0]);
			IEntryPoint addIn = host.Load();
			// Windows Forms runs before the first send, as Outlook's own window does.
			void Run(object sender, EventArgs e) {
				Forms.Application.Idle -= Run;
				foreach (string sFile in args.Skip(1).TakeWhile(f => !host.Quitting)) {
					MailItem mail = ReadMail(File.ReadAllText(sFile), args[0]);
					Console.WriteLine(host.Send(mail));
					Console.WriteLine(Show(mail));
				}
				Forms.Application.ExitThread();
			}
			Forms.Application.Idle += Run;
			Forms.Application.Run();
			addIn.OnShutdown();
			return 0;
		}
	}
}
