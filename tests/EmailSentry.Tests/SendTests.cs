/*
 * Runs one plain send end to end. Two domains scoring 95 and 90 are asked in recipient order, both
 * are reported OK in the first shown message, and the send is logged as AllGood.
 */
using Xunit;

namespace EmailSentry.Tests
{
	[Collection("service")]
	public class SendTests
	{
		private readonly Service service;

		public SendTests(Service service) { this.service = service; }

		[Fact]
		public void MailToTwoPassingDomainsIsCheckedSentAndLoggedAllGood()
		{
			service.Reset("", "pass.example 95\nalso.example 90\n");
			Outlook outlook = new Outlook();

			Assert.Equal("sent", outlook.Send("To: anna@pass.example, ben@also.example\nSubject: Figures\n\nHello"));

			Assert.Equal(new[] { "pass.example", "also.example" }, service.Asked());
			Assert.Contains("pass.example: OK", outlook.Shown[0]);
			Assert.Contains("also.example: OK", outlook.Shown[0]);
			Assert.Contains("Result=AllGood", service.Log(1)[0]);
		}
	}
}
