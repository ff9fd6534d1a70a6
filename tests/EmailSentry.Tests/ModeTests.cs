/*
 * Runs the add-in through whole sends against the shared test service. The tests cover how
 * configuration is loaded and how domains are asked: singly, in batches or on parallel threads.
 * Each test calls Start, which resets the service's configuration and answer table before it
 * builds a new Outlook. The assertions then read the send result, the shown messages and which
 * domains the service was asked about.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace EmailSentry.Tests
{
	/// <summary>
	/// Tests in the "service" collection share one Service instance, and xunit runs them one after
	/// another, so their Reset calls don't overlap.
	/// </summary>
	[Collection("service")]
	public class ModeTests
	{
		/// <summary>
		/// Each line pairs a domain with the score the service answers; b.example at 40 is the only
		/// low score.
		/// </summary>
		private const string Answers = "a.example 95\nb.example 40\nc.example 99\nd.example 91\n";
		private readonly Service service;

		public ModeTests(Service service) { this.service = service; }

		private Outlook Start(string sConfig, string sAnswers = Answers)
		{
			service.Reset(sConfig, sAnswers);
			return new Outlook();
		}

		[Fact]
		public void ConfigurationIsFetchedOnceWithTheUserAndANestedFileOverridesAndAdds()
		{
			Outlook outlook = Start("<MINSCORE>30</MINSCORE><SKIPDOMAIN>a.example</SKIPDOMAIN><POPUPURL>" + Service.Url + "popup</POPUPURL><CONFIGURL>" + Service.Url + "nested</CONFIGURL>");
			service.Write("nested", "<CONFIG><MINSCORE>50</MINSCORE><SKIPDOMAIN>c.example</SKIPDOMAIN></CONFIG>");
			service.Write("popup", "Welcome to EmailSentry");

			// a.example is skipped by the outer file and c.example by the nested one, leaving
			// b.example. Its 40 clears the outer MINSCORE of 30 but not the nested 50, so the mail
			// stays unsent, which shows that the nested value overrides.
			Assert.Equal("not sent", outlook.Send("To: x@a.example, y@b.example, z@c.example\n\n"));
			Assert.Equal("not sent", outlook.Send("To: y@b.example\n\n"));

			// Two asks against a single configuration fetch show that the configuration isn't
			// fetched again for the second send.
			Assert.Equal(new[] { "b.example", "b.example" }, service.Asked());
			Assert.Single(outlook.Shown, s => s == "Welcome to EmailSentry");
			string[] asGets = service.Output.Where(s => s != null && s.StartsWith("get: ")).ToArray();
			// The @ in the user's address is URL-encoded as %40, and the user and machine names
			// are sent in uppercase.
			Assert.Equal("get: /ESGetConfig?TYPE=Sentry&EMAILADDRESS=me%40home.example&USERNAME=" + Environment.UserName.ToUpper() + "&MACHINENAME=" + Environment.MachineName.ToUpper(), asGets[0]);
			Assert.Equal(new[] { "get: /nested", "get: /popup" }, asGets.Skip(1));
		}

		[Fact]
		public void AConfigurationThatCantBeFetchedIsShownAndTheMailGoesOutUnchecked()
		{
			Outlook outlook = Start("");
			service.Write("ESGetConfig", "");
			// With the file removed from the service directory, the configuration request fails.
			System.IO.File.Delete(System.IO.Path.Combine(service.Dir, "ESGetConfig"));

			Assert.Equal("sent", outlook.Send("To: y@b.example\n\n"));
			Assert.StartsWith("ERR WebResponse", outlook.Shown.Single());
			Assert.Empty(service.Asked());
		}

		[Fact]
		public void ABadConfigurationIsShownAndTurnsCheckingOff()
		{
			// TURNOFFSEC of 5400 seconds is 90 minutes, which the message shows as 1:30.
			foreach (string sBad in new[] { "<HIDEPOPUP>2</HIDEPOPUP>", "<AUTOENCRYPT>1</AUTOENCRYPT>", "<MINSCORE>ninety</MINSCORE>" }) {
				Outlook outlook = Start("<TURNOFFSEC>5400</TURNOFFSEC>" + sBad);

				Assert.Equal("sent", outlook.Send("To: y@b.example\n\n"));
				Assert.Contains("It will re-enable in 1:30 hours.", outlook.Shown.Single());
				Assert.Contains("Error: can't load ConfigFile: " + Service.Url + "ESGetConfig?TYPE=Sentry", outlook.Shown.Single());
				Assert.Empty(service.Asked());
			}
		}

		[Fact]
		public void MultiModeAsksOnceABatchAndAnErrorsAnswerLeavesItsBatchNotTested()
		{
			Outlook outlook = Start("<CHECKMULTI>3,2,</CHECKMULTI>");

			// Five domains go out as two, two and one. none.example has no answer line, so its
			// batch is reported NotTested.
			Assert.Equal("not sent", outlook.Send("To: p@a.example, q@b.example, r@c.example, s@d.example, t@none.example\n\n"));

			Assert.Equal(new[] { "a.example,b.example", "c.example,d.example", "none.example" }, service.Asked());
			Assert.Equal("These domains failed RalteVan:" + Environment.NewLine + "b.example FAIL" + Environment.NewLine + "none.example NotTested", outlook.Shown.Last());

			// a reply that leaves out the first domain fails it
			using (new Answering("<RalteVans><RalteVan><eMailAddress>b.example</eMailAddress><ConfidenceFactor>95</ConfidenceFactor></RalteVan></RalteVans>")) {
				// ASKURL sends the asks to the Answering endpoint, whose fixed reply names only
				// b.example; a.example is then listed with nothing after it.
				outlook = Start("<ASKURL>" + Answering.Url + "</ASKURL><CHECKMULTI>2,,</CHECKMULTI>");

				Assert.Equal("not sent", outlook.Send("To: p@a.example, q@b.example\n\n"));
				Assert.Equal("These domains failed RalteVan:" + Environment.NewLine + "a.example ", outlook.Shown.Last());
			}
		}

		[Fact]
		public void ParallelModeAsksEachDomainOnItsOwnAndItsThreadsShareTheDebugFile()
		{
			// sixteen threads write the debug file at once, then one more
			string[] asDomains = Enumerable.Range(10, 16).Select(i => "p" + i + ".example").ToArray();
			Outlook outlook = Start("<CHECKMULTI>99,,99</CHECKMULTI><CHECKPARALLEL>2,16,17</CHECKPARALLEL><DEBUGFILE>" + System.IO.Path.Combine(service.Dir, "debug.txt") + "</DEBUGFILE>",
				Answers + string.Concat(asDomains.Select(s => s + " 95\n")));

			Assert.Equal("not sent", outlook.Send("To: q@b.example, " + string.Join(", ", asDomains.Select(s => "r@" + s)) + "\n\n"));

			// Threads finish in any order, so the asks are sorted. p10 to p25 all have two digits,
			// so text order matches the order they were built in.
			Assert.Equal(new[] { "b.example" }.Concat(asDomains), service.Asked().OrderBy(s => s));
			Assert.Equal("These domains failed RalteVan:" + Environment.NewLine + "b.example FAIL", outlook.Shown.Last());
		}

		[Fact]
		public void ServiceMessagesTurnCheckingOffOrOfferTheTrial()
		{
			Outlook outlook = Start("", "a.example EmailSentry Trial must be enabled\nb.example EmailSentry Account suspended\n");
			bool bTrial = false;
			// The callback checks the shown form: the trial link must be visible, labelled "Enable
			// Trial" and clear of a visible buttonTurnOff. It then clicks buttonChange if the form
			// is top-most.
			outlook.Act = f => {
				bTrial = f.linklabelExtra.Visible && f.linklabelExtra.Text == "Enable Trial" && f.Controls["buttonTurnOff"].Visible && !f.linklabelExtra.Bounds.IntersectsWith(f.Controls["buttonTurnOff"].Bounds);
				return f.TopMost && Outlook.Click(f, "buttonChange");
			};
			Assert.Equal("not sent", outlook.Send("To: p@a.example\n\n"));
			Assert.StartsWith("EmailSentry Trial must be enabled." + Environment.NewLine + "Click \"Enable Trial\" link above.", outlook.Shown.Last());
			Assert.True(bTrial);

			Assert.Equal("not sent", outlook.Send("To: q@b.example\n\n"));
			// With no TURNOFFSEC set, the suspension message turns checking off for 3:00 hours, so
			// the third send goes out unasked.
			Assert.Contains("It will re-enable in 3:00 hours.", outlook.Shown.Last());
			Assert.EndsWith("EmailSentry Account suspended", outlook.Shown.Last());
			Assert.Equal("sent", outlook.Send("To: q@b.example\n\n"));
			Assert.Equal(2, service.Asked().Length);
		}

		[Fact]
		public void AServiceThatDoesntAnswerInTimeIsUnreachable()
		{
			using (Silent silent = new Silent()) {
				// Silent never replies, so the TIMEOUT of 1 runs out and the service counts as
				// unreachable.
				Outlook outlook = Start("<ASKURL>" + silent.Url + "</ASKURL><TIMEOUT>1</TIMEOUT>");

				Assert.Equal("not sent", outlook.Send("To: p@a.example\n\n"));
				Assert.EndsWith("RalteVan testing service is unreachable.", outlook.Shown.Last());
			}
		}

		[Fact]
		public void WhileDisabledMailGoesOutUncheckedAndSubjectCommandsStillWork()
		{
			Outlook outlook = Start("<DISABLE>true</DISABLE>");
			MailItem mail;

			Assert.Equal("sent", outlook.Send("To: q@b.example\n\n"));
			// Subject commands are still handled while disabled: uid rewrites the subject and
			// holds the mail back.
			Assert.Equal("not sent", outlook.Send("To: q@b.example\nSubject: uid.uid.uid\n\n", out mail));
			Assert.StartsWith("EmailSentry UiD: ", mail.Subject);
			Assert.Empty(service.Asked());
		}

		[Fact]
		public void AnExceptionIsShownAndTurnsCheckingOffUntilTurnOffSecHasPassed()
		{
			Outlook outlook = Start("<TURNOFFSEC>1</TURNOFFSEC>");
			MailItem broken = new MailItem();
			broken.Recipients.Add(new Recipient(new AddressEntry(null, "SMTP", null), 1));

			Assert.Equal("not sent", outlook.Send(broken));
			Assert.Contains("Please send a picture of this to your IT department.", outlook.Shown.Single());
			// One second of TURNOFFSEC rounds down to 0:00 hours in the message.
			Assert.Contains("It will re-enable in 0:00 hours.", outlook.Shown.Single());
			Assert.Equal("sent", outlook.Send("To: q@b.example\n\n"));
			Assert.Empty(service.Asked());

			// Sleeping past the one-second turn-off lets checking resume, so b.example is asked
			// again, fails at 40 and the mail stays unsent.
			Thread.Sleep(1100);
			Assert.Equal("not sent", outlook.Send("To: q@b.example\n\n"));
			Assert.Equal("EmailSentry is turned back on!", outlook.Shown[1]);
			Assert.Equal(new[] { "b.example" }, service.Asked());
		}
	}
}
