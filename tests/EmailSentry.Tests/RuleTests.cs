/*
 * Exercises the rules that choose which domains get checked, the subject commands, and how errors
 * and results are reported. Start resets the shared service and builds an Outlook whose Choice is
 * buttonSend, so its popups are answered by sending unless a test changes Choice or Act. The
 * assertions read the shown messages, the asks and the service's log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace EmailSentry.Tests
{
	[Collection("service")]
	public class RuleTests
	{
		/// <summary>
		/// odd.example answers with error text instead of a score; the part after its colon only
		/// shows with full errors.
		/// </summary>
		private const string Answers = "pass.example 95\nfail.example 40\ninside.example 99\nextra.example 97\nodd.example oops: the details\n";
		private readonly Service service;

		public RuleTests(Service service) { this.service = service; }

		private Outlook Start(string sConfig)
		{
			service.Reset(sConfig, Answers);
			return new Outlook { Choice = "buttonSend" };
		}

		[Fact]
		public void SkipRulesLeaveOutDomainsAndReportBadRegexes()
		{
			// The skip list mixes a plain domain, a case-insensitive regex and an unparsable /[/
			// regex. NOTFROM skips mail whose sender matches /^robot@/.
			Outlook outlook = Start("<SKIPDOMAIN>inside.example, /^corp\\./i;/[/</SKIPDOMAIN><NOTFROM>/^robot@/</NOTFROM>");

			// Cc uses group syntax, with display names and trailing semicolons, yet it still
			// yields pass.example and extra.example.
			Assert.Equal("sent", outlook.Send("To: a@inside.example, b@CORP.Partner.example, nosend@mailcheck.example\nCc: Team: c@pass.example, Sub: d@extra.example;;\n\n"));
			// The 38 characters cover the fixed text up to the colon and space, leaving out the
			// regex error text that follows.
			Assert.Equal("Config File skipping bad regex \"/[/\": ", outlook.Shown[0].Substring(0, 38));
			Assert.Equal(new[] { "pass.example", "extra.example" }, service.Asked());

			Assert.Equal("sent", outlook.Send("From: robot@svc.example\nTo: x@fail.example\n\n"));
			Assert.Equal("sent", outlook.Send("To: a@inside.example\n\n"));
			Assert.Equal(2, service.Asked().Length);
			// Mail whose domains are all skipped is logged as AllSkip, with empty recipients and
			// results.
			Assert.Contains("Result=AllSkip", service.Log(2)[1]);
			Assert.EndsWith("&Recipients=,#1&Results=", service.Log(2)[1]);

			// The address command adds extra.example to the check, and notlstest.mailcheck.example
			// is reported NotTested rather than asked.
			Assert.Equal("sent", outlook.Send("To: b@pass.example, y@notlstest.mailcheck.example\nSubject: address.address.addressextra.example\n\n"));
			Assert.Equal("These domains failed RalteVan:" + Environment.NewLine + "notlstest.mailcheck.example NotTested", outlook.Shown.Last());
			// test.test.test makes even a skipped domain such as inside.example get asked.
			Assert.Equal("sent", outlook.Send("To: a@inside.example\nSubject: hi test.test.test\n\n"));
			Assert.Equal(new[] { "pass.example", "extra.example", "inside.example" }, service.Asked().Skip(2));
		}

		[Fact]
		public void SubjectCommandsKeepTheMailUnsent()
		{
			Outlook outlook = Start("<SKIPDOMAIN>inside.example</SKIPDOMAIN><KEY>sekrit</KEY>");
			const string To = "To: a@inside.example, b@pass.example\nSubject: ";
			MailItem mail;

			// Every command here holds the mail back, and fullerrors stays on for the later sends
			// of this Outlook.
			Assert.Equal("not sent", outlook.Send(To + "odd.odd fullerrors.fullerrors.fullerrors\n\n"));
			Assert.Equal("not sent", outlook.Send(To + "v version.version.version\n\n"));
			Assert.Matches("^V02.14 built: " + DateTime.Now.Year + @"-\d\d-\d\d \d\d:\d\d$", outlook.Shown.Last());
			Assert.Equal("not sent", outlook.Send(To + "update.update.update\n\n"));
			Assert.StartsWith("Your installation of EmailSentry is not a ClickOnce application", outlook.Shown.Last());
			// skiptest appends one line per recipient domain to the body, naming the skip rule it
			// matched or saying none did.
			Assert.Equal("not sent", outlook.Send(To + "skiptest.skiptest.skiptest\n\nBody" + Environment.NewLine, out mail));
			Assert.Equal("Body" + Environment.NewLine + "Domain \"inside.example\" matches skipdomain \"inside.example\"" + Environment.NewLine
				+ "Domain \"pass.example\" does not match any skipdomains" + Environment.NewLine, mail.Body);
			Assert.Equal("not sent", outlook.Send(To + "uid.uid.uid\n\n", out mail));
			Assert.Equal("EmailSentry UiD: " + (Environment.UserName + " | " + Environment.MachineName).ToUpper(), mail.Subject);
			Assert.Equal("not sent", outlook.Send(To + "recipients.recipients.recipients\n\n", out mail));
			Assert.Equal("Recipients list", mail.Subject);
			Assert.Equal(string.Join(Environment.NewLine, "Recipients: ", "a@inside.example", "b@pass.example", ""), mail.Body);
			Assert.Equal("not sent", outlook.Send(To + "config.config.config\n\n", out mail));
			Assert.Equal("EmailSentry configuration", mail.Subject);
			Assert.Contains("lsSkipDomains: inside.example" + Environment.NewLine, mail.Body);
			Assert.Contains("bFULLERRORS: True" + Environment.NewLine, mail.Body);
			// The configuration dump leaves the KEY value out.
			Assert.DoesNotContain("sekrit", mail.Body);
			Assert.Equal(new[] { "FullErrors turned on" }, outlook.Shown.Take(1));
			Assert.Empty(service.Asked());

			Assert.Equal("sent", outlook.Send("To: b@pass.example, c@odd.example\n\n"));
			// With fullerrors on, the whole error text after the colon is shown; the next test
			// shows the cut form.
			Assert.Contains("odd.example WebService Error oops: the details", outlook.Shown.Last());
		}

		[Fact]
		public void ErrorsAreCutAtTheirFirstColonWithoutFullErrors()
		{
			Outlook outlook = Start("");

			Assert.Equal("sent", outlook.Send("To: b@pass.example, c@odd.example\n\n"));
			Assert.EndsWith("odd.example WebService Error oops", outlook.Shown.Last());
		}

		[Fact]
		public void StatLevelsLogTheCheckedDomainsTheCountAndTheSkippedOnes()
		{
			const string Mail = "To: a@inside.example, b@pass.example\nCc: c@fail.example\n\n";
			foreach (string sLevel in new[] { "1", "2", "3" }) {
				Outlook outlook = Start("<STATLEVEL>" + sLevel + "</STATLEVEL><SKIPDOMAIN>inside.example</SKIPDOMAIN>");
				outlook.Choice = "buttonChange";
				outlook.Send(Mail);
			}

			// Only one line is left in Log(1) after the loop. It marks the skipped domain as SKIP
			// and appends #3 after the recipients.
			string[] asLog = service.Log(1).Select(s => s.Substring(s.IndexOf("&Recipients="))).ToArray();
			Assert.Equal("&Recipients=inside.example,pass.example,fail.example,#3&Results=SKIP,OK,FAIL", asLog.Single());
			Outlook closing = Start("<STATLEVEL>1</STATLEVEL>");
			closing.Act = f => {
				if (f.TopMost)
					f.Close();
				return f.TopMost;
			};
			Assert.Equal("not sent", closing.Send(Mail));
			// The MiD can't be predicted, so it is read back from the line itself: field 3 after
			// splitting on & is "MiD=…", and Substring(4) drops that prefix. Without a skip list,
			// inside.example is asked and reported OK.
			Assert.EndsWith("Result=SomeBad&UID=V02.14:" + (Environment.UserName + " | " + Environment.MachineName).ToUpper() + "&MiD=" + service.Log(1)[0].Split('&')[3].Substring(4)
				+ "&Recipients=inside.example,pass.example,fail.example&Results=OK,OK,FAIL", service.Log(1)[0]);
		}

		[Fact]
		public void ChecksumIsEncryptedWithThePublicKeyAndTheKeyIsHiddenInTheDebugFile()
		{
			using (var rsa = new RSACryptoServiceProvider(1024)) {
				string sDebug = Path.Combine(service.Dir, "debug.txt");
				// private.pem gives the service the private half of the key whose public PEM the
				// add-in uses for the checksum.
				Outlook outlook = Start("<DEBUGFILE>" + sDebug + "</DEBUGFILE><PUBLICKEY>" + Keys.PublicPem(rsa) + "</PUBLICKEY><KEY>sekrit key</KEY>");
				service.Write("private.pem", Keys.PrivatePem(rsa));

				Assert.Equal("sent", outlook.Send("To: b@pass.example\n\n"));
				Assert.Contains("Result=AllGood", service.Log(1)[0]);
				string sLog = File.ReadAllText(sDebug);
				Assert.DoesNotContain("sekrit", sLog);
				// The debug file masks KEY as *** both in the parsed configuration and in the
				// logged request URL, and the lookahead requires a CHECKSUM other than none.
				Assert.Contains("LoadConfig parsing: KEY = ***", sLog);
				Assert.Matches(@"\d{4}-\d\d-\d\d_\d\d:\d\d:\d\d RalteVan_Target calling: " + Service.Url + @"AskEmailSentry\?KEY=\*\*\*&CHECKSUM=(?!none&)[^&]+&", sLog);
			}
		}
	}
}
