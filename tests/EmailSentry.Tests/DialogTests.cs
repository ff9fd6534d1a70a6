using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace EmailSentry.Tests
{
	[Collection("service")]
	public class DialogTests
	{
		/// <summary>
		/// One "domain answer" line each: a number comes back as a ConfidenceFactor, "timeout" as a
		/// TimeOut element and any other text inside an Error element.
		/// </summary>
		private const string Answers = "pass.example 95\nfail.example 40\nslow.example timeout\ndown.example down for maintenance\n";
		/// <summary>
		/// Four addresses in two domains, pass.example and fail.example, spread over To, Cc and
		/// Bcc; the Delete test's log expectation is built on this mix.
		/// </summary>
		private const string Mail = "To: anna@pass.example, carl@fail.example\nCc: dora@fail.example\nBcc: eve@pass.example\nSubject: Figures\n\nHello";
		private readonly Service service;

		public DialogTests(Service service) { this.service = service; }

		/// <summary>
		/// Reset runs before the Outlook is built, so the add-in it loads finds only this test's
		/// config, answers and an empty log.
		/// </summary>
		private Outlook Start(string sConfig, string sChoice)
		{
			service.Reset(sConfig, Answers);
			return new Outlook { Choice = sChoice };
		}

		[Fact]
		public void FailuresAreListedWithARedBarAndChangeKeepsTheMailUnsent()
		{
			// The CHECKMULTI numbers are passed through as they stand.
			Outlook outlook = Start("<CHECKMULTI>7,320,960</CHECKMULTI>", "buttonChange");

			// The domains cover each kind of answer: a number (pass and fail), "timeout" (slow),
			// free text (down) and no answer line at all (notlstest.mailcheck.example and
			// nobody.example).
			Assert.Equal("not sent", outlook.Send("To: anna@pass.example, carl@fail.example, x@slow.example, y@notlstest.mailcheck.example, z@down.example, w@nobody.example\n\n"));

			string sDialog = outlook.Shown.Last();
			Assert.StartsWith("These domains failed RalteVan:", sDialog);
			foreach (string s in new[] { "fail.example FAIL", "slow.example TimeOut", "notlstest.mailcheck.example NotTested", "down.example WebService Error down for maintenance", "nobody.example FAIL" })
				Assert.Contains(s, sDialog);
			Assert.DoesNotContain("pass.example", sDialog);
			Assert.Equal(Color.Red, outlook.Bar);
			// Log waits up to five seconds for the first line, because the add-in posts it without
			// waiting.
			Assert.Contains("Result=Change", service.Log(1)[0]);
		}

		[Fact]
		public void DeleteDeletesTheMailAfterLoggingIt()
		{
			Outlook outlook = Start("<STATLEVEL>2</STATLEVEL>", "buttonDelete");

			Assert.Equal("deleted", outlook.Send(Mail));
			// The MiD value is copied out of the log line itself, from its fourth '&' field after
			// the four-character "MiD=" prefix, so only the fields around it are checked exactly.
			Assert.EndsWith("Result=Delete&UID=V02.14:" + (System.Environment.UserName + " | " + System.Environment.MachineName).ToUpper()
				+ "&MiD=" + service.Log(1)[0].Split('&')[3].Substring(4) + "&Recipients=pass.example,fail.example,#4&Results=OK,FAIL", service.Log(1)[0]);
		}

		[Fact]
		public void SendSendsTheMailAnyway()
		{
			Outlook outlook = Start("", "buttonSend");

			Assert.Equal("sent", outlook.Send(Mail));
			Assert.Contains("Result=Send", service.Log(1)[0]);
		}

		[Fact]
		public void TestSubjectShowsTheDialogWithANormalBarWhenAllPass()
		{
			Outlook outlook = Start("", "buttonSend");

			// With every domain passing, the dialog still appears for this subject, showing only
			// the heading with the bar left green.
			Assert.Equal("sent", outlook.Send("To: anna@pass.example\nSubject: hello test.test.test\n\n"));
			Assert.Equal("These domains failed RalteVan:", outlook.Shown.Last());
			Assert.Equal(Color.Green, outlook.Bar);
		}

		[Fact]
		public void TurnOffTakesDeletesPlaceOnAServiceErrorAndLetsTheNextMailGoUnchecked()
		{
			// T_TurnOff only renames the button; ENCRYPTOPTION is set, so an Encrypt choice exists
			// as well.
			Outlook outlook = Start("<T_TurnOff>Pause checks</T_TurnOff><ENCRYPTOPTION>subject:/^/[secure] /</ENCRYPTOPTION>", "buttonTurnOff");
			bool bDeleteShown = true, bInDeletesPlace = false;
			string sTurnOff = null;
			// Act records the layout on each call but returns true only once it has clicked
			// TurnOff on the TopMost dialog. After that, the harness stops handing that dialog to
			// Act.
			outlook.Act = f => {
				bDeleteShown = f.Controls["buttonDelete"].Visible;
				// TurnOff must take Delete's exact bounds and must not overlap Send.
				bInDeletesPlace = f.Controls["buttonTurnOff"].Bounds == f.Controls["buttonDelete"].Bounds && !f.Controls["buttonTurnOff"].Bounds.IntersectsWith(f.Controls["buttonSend"].Bounds);
				sTurnOff = f.Controls["buttonTurnOff"].Text;
				return f.TopMost && Outlook.Click(f, "buttonTurnOff");
			};

			// down.example answers with an error text rather than a score, which is the case that
			// brings up the TurnOff message.
			Assert.Equal("not sent", outlook.Send("To: z@down.example, carl@fail.example\n\n"));
			Assert.Contains("****** EMAIL SECURITY CANNOT BE TESTED ******", outlook.Shown.Last());
			Assert.Contains("TurnOff button to disable EmailSentry for 3:00 hours.", outlook.Shown.Last());
			Assert.False(bDeleteShown);
			Assert.True(bInDeletesPlace);
			Assert.Equal("Pause checks", sTurnOff);
			Assert.Contains("Result=TurnOff", service.Log(1)[0]);

			Assert.Equal("sent", outlook.Send("To: carl@fail.example\n\n"));
			// Asked counts every ask line the service printed since Reset. Two means the second
			// send added none.
			Assert.Equal(2, service.Asked().Length);
		}

		[Fact]
		public void EncryptAppliesTheEncryptOptionAndSends()
		{
			MailItem mail;
			// The out overload returns the MailItem so its fields can be read after the send.
			// "/^/[secure] /" turns "Figures" into "[secure] Figures".
			Assert.Equal("sent", Start("<ENCRYPTOPTION>subject:/^/[secure] /</ENCRYPTOPTION>", "buttonEncrypt").Send(Mail, out mail));
			Assert.Equal("[secure] Figures", mail.Subject);
			Assert.Contains("Result=Encrypt", service.Log(1)[0]);

			Assert.Equal("sent", Start("<ENCRYPTOPTION>Sensitivity:Private</ENCRYPTOPTION>", "buttonEncrypt").Send(Mail, out mail));
			Assert.Equal(OlSensitivity.olPrivate, mail.Sensitivity);

			// a distribution list, whose address has no '@', stays as it is
			Assert.Equal("sent", Start("<ENCRYPTOPTION>recipient:/fail\\.example$/secure.fail.example/</ENCRYPTOPTION>", "buttonEncrypt").Send(Mail.Replace("Bcc: eve@pass.example", "Bcc: eve@pass.example, Team: fred@pass.example;"), out mail));
			Assert.Equal("anna@pass.example; carl@secure.fail.example", mail.To);
			Assert.Equal("dora@secure.fail.example", mail.CC);
			Assert.Equal("eve@pass.example; Team", mail.BCC);
		}

		[Fact]
		public void MalformedOrUnknownEncryptOptionsLeaveTheMailUnsent()
		{
			// A subject rule without its closing slash, a recipient rule with an extra part and an
			// option with no kind at all.
			foreach (string sOption in new[] { "subject:/a/b", "recipient:/a/b/c/", "rot13" }) {
				MailItem mail;
				Assert.Equal("not sent", Start("<ENCRYPTOPTION>" + sOption + "</ENCRYPTOPTION>", "buttonEncrypt").Send(Mail, out mail));
				// The subject stays "Figures": nothing was rewritten before the send was held
				// back.
				Assert.Equal("Figures", mail.Subject);
			}
		}

		[Fact]
		public void AutoEncryptEncryptsWithoutTheDialog()
		{
			// Choice is never used here: "/$/ [secure]/" appends to the end, giving "Figures
			// [secure]", and no form becomes visible for the harness to record.
			Outlook outlook = Start("<ENCRYPTOPTION>subject:/$/ [secure]/</ENCRYPTOPTION><AUTOENCRYPT>yes</AUTOENCRYPT><HIDEPOPUP>2</HIDEPOPUP>", "buttonChange");
			MailItem mail;

			Assert.Equal("sent", outlook.Send(Mail, out mail));
			Assert.Equal("Figures [secure]", mail.Subject);
			Assert.Null(outlook.Dialog);
			Assert.Empty(outlook.Shown);
		}

		[Fact]
		public void WaitSecHoldsSendInTheProgressDialog()
		{
			using (Silent silent = new Silent()) {
				// Silent accepts the connection but never replies, so the ask stays pending while
				// the dialog is open.
				Outlook outlook = Start("<ASKURL>" + silent.Url + "</ASKURL><WAITSEC>1</WAITSEC><TIMEOUT>20</TIMEOUT>", "buttonChange");
				bool? bHeldAtFirst = null;
				// The ?? keeps only the first reading of Send's state. Click refuses a disabled
				// button, so Act keeps returning false until Send is enabled.
				outlook.Act = f => {
					bHeldAtFirst = bHeldAtFirst ?? !f.Controls["buttonSend"].Enabled;
					return Outlook.Click(f, "buttonSend");
				};

				Assert.Equal("sent", outlook.Send(Mail));
				Assert.True(bHeldAtFirst);
				Assert.Contains("Result=Send", service.Log(1)[0]);
			}
		}

		[Fact]
		public void HidePopUpHidesTheProgressDialog()
		{
			// Only a passing domain is sent, and the harness records no message box or dialog.
			Outlook outlook = Start("<HIDEPOPUP>1</HIDEPOPUP>", "buttonChange");

			Assert.Equal("sent", outlook.Send("To: anna@pass.example\n\n"));
			Assert.Empty(outlook.Shown);
		}

		[Fact]
		public void DialogSettingsReplaceTextsHideSendAndShowTheLogo()
		{
			// The logo file is never written; the test checks only that the path reaches
			// ImageLocation.
			string sLogo = Path.Combine(service.Dir, "logo.png");
			Outlook outlook = Start("<SENDBUTTON>false</SENDBUTTON><T_Title>Mail check</T_Title><T_Change>Edit</T_Change><T_Delete>Drop</T_Delete>"
				+ "<T_CheckingRecipient>Checking recipients</T_CheckingRecipient><T_MoreInformation>Why?</T_MoreInformation>"
				+ "<T_TheseDomainsFailed>Unsafe:</T_TheseDomainsFailed><T_FAIL>BAD</T_FAIL><MOREINFOURL>http://127.0.0.1:1/info?</MOREINFOURL>"
				+ "<T_LogoImageLocation>" + sLogo + "</T_LogoImageLocation>", "buttonChange");
			// An unconfigured dialog, built on the Windows Forms thread, provides the default
			// layout to compare against.
			formForm plain = null;
			Ui.Run(() => plain = new formForm());
			string[] asSeen = null;
			outlook.Act = f => {
				asSeen = new[] { f.richtextboxTB.Text, f.Text, f.Controls["buttonChange"].Text, f.Controls["buttonDelete"].Text, f.Controls["labelTitle"].Text,
					f.linklabelMoreInformation.Text, f.Controls["buttonSend"].Visible.ToString(), f.pictureboxLogo.Visible + " " + f.pictureboxLogo.ImageLocation,
					f.richtextboxTB.Top.ToString(), f.gsMoreInfoURL };
				return f.TopMost && Outlook.Click(f, "buttonChange");
			};

			Assert.Equal("not sent", outlook.Send(Mail));
			Assert.Equal(new[] { "Unsafe:" + System.Environment.NewLine + "fail.example BAD", "Mail check", "Edit", "Drop", "Checking recipients", "Why?", "False", "True " + sLogo,
				(plain.richtextboxTB.Top - (plain.Controls["buttonSend"].Top - plain.Controls["buttonEncrypt"].Top)).ToString() }, asSeen.Take(9));
			// The UiD is appended to MOREINFOURL URL-encoded, so its ':' appears as %3A. Only this
			// prefix is checked because the rest depends on the user and machine.
			Assert.StartsWith("http://127.0.0.1:1/info?UiD=V02.14%3A", asSeen[9]);
		}
	}
}
