using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Microsoft.Office.Interop.Outlook;
using O = Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;

using Factory = Microsoft.Office.Tools.Outlook.Factory;
using Exception = System.Exception;

namespace EmailSentry
{
	[PermissionSet(SecurityAction.Demand, Name="FullTrust")]
	[StartupObject(0)]
	public sealed partial class RalteVan:OutlookAddInBase
	{
		// routines that run from the GUI
		[STAThread()]
		private void Application_ItemSend(object oItem, ref bool bCancel) {
			// Starts cancelled so that any exception escaping fvMainProcess leaves the mail
			// unsent. fvMainProcess clears the flag as its first step.
			bCancel = true;
			
			try {
				fvMainProcess (oItem, ref bCancel);
			} catch (Exception e) {
				MessageBox.Show((lTurnOffSec > 0 ? fsFixHoursXX(T_EmailSentryErrorTO) : T_EmailSentryErrorNoTO)
					+ Environment.NewLine + Environment.NewLine
					+ "Please send a picture of this to your IT department."
					+ Environment.NewLine + Environment.NewLine
				                + e.Message + Environment.NewLine + e.StackTrace, "Error");
				
				//bad news, disable 
				bDisabled = true;
				bCancel = true;
				// Checking re-enables after TurnOffSec seconds, as the message says, or stays off
				// until the add-in loads again when TurnOffSec is 0.
				dtTurnBackOn = (lTurnOffSec > 0 ? DateTime.Now.AddSeconds(lTurnOffSec) : DateTime.MaxValue);
			}
		}
		private void fvMainProcess(object oItem, ref bool bCancel) {
			bCancel = false;
			
			oMail = oItem as MailItem;
			if (oMail == null)
				return;
			
			// While disabled, mail goes out unchecked, but subject commands still work, and a
			// command cancels its own send.
			if (bDisabled)  {
				// timeout expired, re-enable
				if(DateTime.Compare(dtTurnBackOn, DateTime.Now) <= 0) {
					bDisabled = false;
					MessageBox.Show("EmailSentry is turned back on!", "Success");
				//messages for controlling Disable state
				} else {
					if(fbDo_SubjectCommands()) {
						bCancel = true;
					}
					return;
				}
			}

			// Startup is deferred to the first send and runs only once, even if it fails.
			// fvStartUp may set bDisabled, so the flag is tested again below.
			if (bNeedStartup) {
				bNeedStartup = false;
				AddressEntry aeMe = Application.GetNamespace("MAPI").CurrentUser.AddressEntry;
				if (aeMe.Type == "EX") {
					ExchangeUser caMe = aeMe.GetExchangeUser();
					sUserAddress = caMe.PrimarySmtpAddress;
				} else {
					sUserAddress = aeMe.Address;
				}

				// TLS protocols are set before fvStartUp so the HTTPS configuration fetch already
				// uses them.
				fvSet_TLS_Version ();
				fvStartUp();
			}

			if (bDisabled)
				return;
			
			//don't send email if it's from a NotFrom pattern
			if (fbConfigFieldMatch (lsNotFroms, oMail.SenderEmailAddress)) {
				// A sender matching a NOTFROM entry leaves with bCancel false, so the mail is sent
				// without any domain check.
				return;
			}

			// Check for subject commands before we return
			if(fbDo_SubjectCommands()) {
				bCancel = true;
				return;
			}

			lsRecipients = new List<string> ();
			foreach (Recipient oRecipient in oMail.Recipients) {
				// The skip list is tested against the full address here. fAddAddress tests it
				// again against the domain alone.
				if (oRecipient.AddressEntry == null || string.IsNullOrEmpty (oRecipient.AddressEntry.Address) || ! fbConfigFieldMatch (lsSkipDomains, oRecipient.AddressEntry.Address)) {
					if (oRecipient.AddressEntry != null && oRecipient.AddressEntry.Members != null) {
						fDoGroup (ref lsRecipients, oRecipient.AddressEntry, lsSkipDomains);
					} else {
						fDoAddress (ref lsRecipients, oRecipient, lsSkipDomains);
					}
				}
			}
			// bypass RalteVan spam filter
			if (!string.IsNullOrEmpty(oMail.Subject) && oMail.Subject.StartsWith("address.address.address")) {
				// The text after the 23-character prefix is added as one more domain, exactly as
				// given. It is not lowercased or tested against the skip list.
				lsRecipients.Add (oMail.Subject.Substring(23));
			}	
			asRecipients = lsRecipients.ToArray();
			asResults = new string[lsRecipients.Count];
			if (lsRecipients.Count == 0) {
				// they didn't have any recipients so don't do RalteVan stuff

				fDebug("no recipients found");
				// With nothing to check, the result is logged and the mail is sent.
				fvLogESResult("AllSkip");

				bCancel = false;
				return;
			}
			fDebug("domains found: " + string.Join(", ", lsRecipients));
	

			// New fancy form
			form = fNewForm();
			// One progress step per domain. Multi mode resets the maximum to 100.
			form.progressbarPB.Value = 0;
			form.progressbarPB.Maximum = lsRecipients.Count;
			form.progressbarPB.Step = 1;
			
			// spawn background thread to enable Send button after waitsec
			Thread twaitsec = null;
			// The Send button stays disabled for iWaitSec seconds. With no Send button, or with
			// WaitSec at 0, no timer thread is started.
			if (bSendButton && iWaitSec > 0) {
				fDebug("starting WaitSec thread");
				form.buttonSend.Enabled = false;
				twaitsec = new Thread(() => fWaitSec()) { Name = "WaitSec" };
				twaitsec.Start();
			}
			
			// setup HTTP requests
			int iChunks = 1;
			// fRalteVan chooses the mode with the same ranges. Multi and linear mode only ever use
			// request slot 0. Threaded mode needs one slot per thread in a batch.
			if (asRecipients.Length >= iCheckMultiMin && asRecipients.Length <= iCheckMultiMax) {
				iChunks = 1;
			} else if (asRecipients.Length >= iCheckParallelMin && asRecipients.Length <= iCheckParallelMax) {
				iChunks = iCheckParallelMax;
			} else {
				iChunks = 1;
			}
			axRequests = new HttpWebRequest[iChunks];

			// spawn background thread to do all the work
			fDebug("starting RalteVan thread");
			Thread tcheck_tls = new Thread(() => fRalteVan()) { Name = "RalteVan" };
			// The progress dialog starts the check once its window exists, so that the check's
			// close can't come before the window does.
			if (iHidePopUp < 1)
				form.Shown += (s, e) => tcheck_tls.Start();
			else
				tcheck_tls.Start();

			// With iHidePopUp at 1 or more, no progress dialog is shown and the code goes straight
			// on to wait for the background thread.
			if (iHidePopUp < 1)
				form.ShowDialog();
			fDebug("returned from modal dialog");

			// If user closed form without clicking a button, kill the background TC process
			if (twaitsec != null && twaitsec.IsAlive) {
				fDebug("aborting WaitSec thread");
				// Closing the dialog before the wait ends stops the timer thread so it doesn't
				// outlive the form.
				twaitsec.Abort();
			}
			
			// If user clicked a button, abort the all the HTTP requests
			if (form.gbChange == true || form.gbDelete == true || form.gbEncrypt == true || form.gbSend == true || form.gbTurnOff == true) {
				// Aborting the requests first lets a thread blocked in GetResponse return, so the
				// Join below doesn't wait out the request timeout.
				if (tcheck_tls.IsAlive) {
					for (int i=0; i < axRequests.Length; i++) {
						if (axRequests[i] != null) {
							try {
								if (axRequests[i] != null) {
									axRequests[i].Abort ();
									axRequests[i] = null;
								}
							} catch (Exception) {}
						}
					}

					fDebug("aborting background thread");
					tcheck_tls.Abort();
				}
			}

			// wait for background thread to return
			tcheck_tls.Join();
			
			// if they didn't cancel, check for failures
			if ((form.gbChange == false && form.gbDelete == false && form.gbEncrypt == false && form.gbSend == false && form.gbTurnOff == false)){
				// Failures are only shown when the user clicked nothing in the progress dialog,
				// because a button click already decides the outcome.
				bCancel = fbCheckFailures();
			}
			
			// clean up dialog
			form.Close ();
			form.Dispose ();

			// figure out what user clicked (or didn't)
			if (form.gbChange == true) {
				fDebug("user clicked Change");			
				sResult = "Change";
				bCancel = true;
			}
			else if (form.gbDelete == true) {
				fDebug("user clicked Delete");			
				sResult = "Delete";
				bCancel = true;
			} 
			else if (form.gbEncrypt == true) {
				fDebug("user clicked Encrypt");			
				sResult = "Encrypt";
				// The encrypt option decides whether the send stays cancelled. It returns false
				// when the option was applied and true when it is unknown or malformed.
				bCancel = fExternalOption(sEncryptOption);
			}
			else if (form.gbSend == true) {
				fDebug("user clicked Send");
				sResult = "Send";
				bCancel = false;
			}
			else if (form.gbTurnOff == true) {
				fDebug("user clicked TurnOff");
				sResult = "TurnOff";
				bDisabled = true;

				// A TurnOffSec of 0 or less turns checking off until the add-in loads again.
				dtTurnBackOn = lTurnOffSec > 0 ? DateTime.Now.AddSeconds(lTurnOffSec) : DateTime.MaxValue;
				
				bCancel = true;
			}
			else {
				fDebug("user clicked no button");
				if (bCancel) {
					fDebug(liFailedIndexes.Count.ToString() + " bad domains");
					sResult = "SomeBad";
				} else {
					fDebug("all domains good");
					sResult = "AllGood";
				}
			}
			fvLogESResult(sResult);

			// Delete runs after the result is logged, because fvLogESResult still reads
			// oMail.Recipients from statistics level 2 up.
			if (sResult == "Delete") {
				bCancel = true;
				oMail.Delete ();
			}
			
		}
		
		private void fvStartUp() {
			// The user, machine and address are sent with the config request. A false return
			// always comes with bDisabled already set.
			if (!fbProcessConfigFile(sConfigURL + "?TYPE=Sentry&EMAILADDRESS=" + WebUtility.UrlEncode (sUserAddress) + "&USERNAME=" + Environment.UserName.ToUpper() + "&MACHINENAME=" + Environment.MachineName.ToUpper()))
				return;

			if (bDisabled)
				return;

			// might change here to a nicer format
			sUID = Environment.UserName + " | " + Environment.MachineName;
			sUID = sUID.ToUpper();
			fDebug("UID: " + sUID);

			// One message id per Outlook session: a GUID with the dashes removed, 32 hex
			// characters, sent with every check and log entry.
			sMID = System.Guid.NewGuid().ToString().Replace("-", String.Empty);
			fDebug ("MID: " + sMID);
			
			if (lsSkipDomains.Count > 0) {
				fDebug("SKIPDOMAINS: " + string.Join("\n", lsSkipDomains));
			}

			if (!string.IsNullOrEmpty(sPopUpURL)) {
				string sURL = sPopUpURL;
				// A URL ending in '?' gets version and UID appended as its UiD parameter. Any
				// other URL is used as given.
				if(sURL[sURL.Length-1] == '?') {
					sURL = sURL + "UiD=" + WebUtility.UrlEncode(sVersion + ":" + sUID);
				}

				// fsFetchURL writes its errors into slot 0 of asResults and uses request slot 0,
				// so both are reset to one slot first.
				asResults = new string[1];
				axRequests = new HttpWebRequest[1];
				// Fetched with GET, and any non-empty body is shown to the user as it is.
				string sResponse = fsFetchURL(0, sURL, 0, false);
				if (!string.IsNullOrEmpty(sResponse)) {
					fDebug("show popup: " + sURL);

					MessageBox.Show(sResponse, "Message");
				}
			}
		}

		private void fvLogESResult(string sResult) {
			string sURL = sLogESResultURL
				+ "?EMAILADDRESS=" + WebUtility.UrlEncode (sUserAddress)
				+ "&Result=" + sResult 
				+ "&UID=" + WebUtility.UrlEncode(sVersion + ":" + sUID)
				+ "&MiD=" + WebUtility.UrlEncode(sMID)
				;

			// Levels 1 and 2 log only the checked domains, with their results in the same order.
			// Level 2 adds the total recipient count.
			if (iStatLevel < 3) {
				// default behavior
				sURL = sURL 
					+ "&Recipients=" + WebUtility.UrlEncode(string.Join (",", asRecipients));
				if (iStatLevel == 2) {
					sURL += ",#" + oMail.Recipients.Count;
				}
				sURL = sURL + "&Results=" + WebUtility.UrlEncode(string.Join (",", asResults));
			}
			else {
				// Level 3 special behavior
				List<string> lsLoggedDomains = new List<string> ();
				List<string> lsLoggedResults = new List<string> ();
				// fake lsSkipDomains to include none
				List<string> lsSkipDomains = new List<string> ();

				// get the OnSend domains
				foreach (Recipient oRecipient in oMail.Recipients) {
					if (oRecipient.AddressEntry != null && oRecipient.AddressEntry.Members != null) {
						fDoGroup (ref lsLoggedDomains, oRecipient.AddressEntry, lsSkipDomains);
					} else {
						fDoAddress (ref lsLoggedDomains, oRecipient, lsSkipDomains);
					}
				}

				// Level 3 logs every recipient domain, skipped ones included. A domain that was
				// checked takes the result at its own index among the checked domains, a skipped
				// one is logged as SKIP, and an index past the end of asResults gives N/A.
				for (int i=0; i < lsLoggedDomains.Count; i++) {
					// replicate fbConfigFieldMatch(&lsSkipDomains)
					int ixChecked = lsRecipients.IndexOf (lsLoggedDomains [i]);
					if (ixChecked >= 0) {
						if (ixChecked < asResults.Length)
							lsLoggedResults.Add (asResults [ixChecked]);
						else 
							lsLoggedResults.Add ("N/A");
					} else {
						lsLoggedResults.Add ("SKIP");
					}
				}

				sURL = sURL 
					+ "&Recipients=" + WebUtility.UrlEncode(string.Join (",", lsLoggedDomains))
					+ ",#" + oMail.Recipients.Count;
				sURL = sURL + "&Results=" + WebUtility.UrlEncode(string.Join (",", lsLoggedResults));
			}

			int iRequest = 0;
			// An index of -1 keeps a failed log request from writing into asResults. The log goes
			// out as a POST and its response is never read.
			if (fbFetchURL_BuildRequest (iRequest, sURL, -1, true)) {
				fvFetchURL_NoResponse (iRequest);
			}
		}

		private void fvSet_TLS_Version(){
			// use all the most current TLS value possible
		     try {
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			}
			catch (NotSupportedException) {
				// Assigning a protocol the runtime doesn't support throws NotSupportedException,
				// so each fallback drops the newest protocol and tries again.
				try {
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; 
				}
				catch (NotSupportedException) {
					try {
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11; // supported by .NET 4.0
					}
					catch (NotSupportedException) {
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls; // supported by .NET 3.5
					}
				}
			}
		}
		
		private void InstallUpdateSyncWithInfo()
		{
			UpdateCheckInfo info = null;

			if (!ApplicationDeployment.IsNetworkDeployed)
			{
				System.Windows.Forms.MessageBox.Show("Your installation of EmailSentry is not a ClickOnce application so it cannot be updated this way." +Environment.NewLine 
				                                     + Environment.NewLine
				                                     + "Please try installing a new MSI instead.", "Error");
				return;
			}

			ApplicationDeployment applicationDeployment = ApplicationDeployment.CurrentDeployment;

			try
			{
				info = applicationDeployment.CheckForDetailedUpdate();

			}
			catch (DeploymentDownloadException dde)
			{
				System.Windows.Forms.MessageBox.Show("The new version of EmailSentry cannot be downloaded at this time."
				                                     + Environment.NewLine + Environment.NewLine
				                                     + "Please check your network connection, or try again later. Error: " + Environment.NewLine + dde.Message, "Error");
				return;
			}
			catch (InvalidDeploymentException ide)
			{
				System.Windows.Forms.MessageBox.Show("Cannot check for a new version of EmailSentry. The ClickOnce deployment is corrupt."
				                                     + Environment.NewLine + Environment.NewLine
				                                     + "Please ask Northwind Software to redeploy the application. Error: " + Environment.NewLine + ide.Message, "Error");
				return;
			}
			catch (InvalidOperationException ioe)
			{
				System.Windows.Forms.MessageBox.Show("Your installation of EmailSentry cannot be updated. It is likely not a ClickOnce application. Error: "
				                                     + Environment.NewLine + ioe.Message, "Error");
				return;
			}

			if (info.UpdateAvailable)
			{
				Boolean doUpdate = true;

				// An optional update asks the user first. A required one only shows a notice and
				// then proceeds.
				if (!info.IsUpdateRequired)
				{
					DialogResult dr = System.Windows.Forms.MessageBox.Show("An update is available. Would you like to update the application now?", "Update Available", MessageBoxButtons.OKCancel);
					if (!(DialogResult.OK == dr))
					{
						doUpdate = false;
					}
				}
				else
				{
					// Display a message that the app MUST reboot. Display the minimum required version.
					System.Windows.Forms.MessageBox.Show("This application has detected a mandatory update from your current " +
					                                     Environment.NewLine + "version to version " + info.MinimumRequiredVersion.ToString() + "." +
					                                     Environment.NewLine + "The application will now install the update and restart.",
					                                     "Update Available", MessageBoxButtons.OK,
					                                     MessageBoxIcon.Information);
				}

				if (doUpdate)
				{
					try
					{
						applicationDeployment.Update();
						System.Windows.Forms.MessageBox.Show("The application has been upgraded.  Please re-launch Outlook.", "Success");
						// Outlook is closed after a successful update so the new version loads on
						// the next start.
						Application.Quit();
					}
					catch (DeploymentDownloadException dde)
					{
						System.Windows.Forms.MessageBox.Show("Cannot install the latest version of the application." + Environment.NewLine + Environment.NewLine + "Please check your network connection, or try again later. Error: " + Environment.NewLine + dde, "Error");
						return;
					}
				}
			}
		}
		
		// parse out strings from E-Mail Addresses
		// SMTP is plaintext.  EX is converted from X.500
		private void fDoAddress(ref List<string> lsRecipients, Recipient recipient, List<string> lsSkipDs)
		{
			string sEmail = recipient.Address;
		
		       // https://msdn.microsoft.com/en-us/library/aa186834.aspx
		       // https://stackoverflow.com/questions/9354458/exchangeuser-getuserproperty-in-c-sharp

		       // https://docs.microsoft.com/en-us/previous-versions/office/outlook-visual-studio-tools/cc512669(v=vs.140)
		       // https://docs.microsoft.com/en-us/office/vba/api/outlook.exchangeuser
		       // https://docs.microsoft.com/en-us/office/vba/api/outlook.addressentry

		       try {
			   // Prefers the SMTP address from the MAPI property. If it is missing, empty, or the
			   // read throws, Recipient.Address is used instead.
			   string sSMTP = recipient.PropertyAccessor.GetProperty ("http://schemas.microsoft.com/mapi/proptag/0x39FE001E").ToString ();
			   if (! string.IsNullOrEmpty (sSMTP))
				sEmail = sSMTP;
		       } catch {
		       	 // go on with sEmail as is
		       }

			fAddAddress(ref lsRecipients, sEmail, lsSkipDs);
		}
		
		// DistributionLists might be nested
		private void fDoGroup(ref List<string> lsRecipients, AddressEntry addressentry, List<string> lsSkipDs)
		{
			// address entry type, type can be "EX", "SMTP" or "MAPIPDL".
		       if (addressentry.Members == null) {
				// skip other types
				fDoAddress(ref lsRecipients, addressentry, lsSkipDs);
				return;
			}
			// address list recursion
			foreach (AddressEntry AERecursive in addressentry.Members) {
				// Each nested list is expanded the same way, and only leaf entries reach
				// fAddAddress.
				fDoGroup(ref lsRecipients, AERecursive, lsSkipDs);
			}
		}
		
		private void fDoAddress(ref List<string> lsRecipients, AddressEntry addressentry, List<string> lsSkipDs)
		{
			string sEmail;
			
			// types:  EX, SMTP, MAPIPDL, AND USERORDL
			// there is also PRIVATE DISTRIBUTION LIST
			if (addressentry.Type == "EX") {
				// Exchange entries are resolved to their primary SMTP address. Other types use
				// Address as it is.
				sEmail = addressentry.GetExchangeUser().PrimarySmtpAddress;
			}
			else {
				sEmail = addressentry.Address;
			}
			
			fAddAddress(ref lsRecipients, sEmail, lsSkipDs);
		}
		
		private void fAddAddress(ref List<string> lsRecipients, string sSMTP, List<string> lsSkipDs)
		{
			// bounce email ID
			if (sSMTP.ToLower() == "nosend@mailcheck.example") {
				return;
			}
			
			// parse domain
			string sDomain = sSMTP.Substring(sSMTP.IndexOf("@") + 1).ToLower();
			if (string.IsNullOrEmpty(sDomain))
				return;
			
			// already have domain in list
			if (lsRecipients.Contains (sDomain)) {
				// Each domain is checked once, however many recipients share it.
				return;
			}
			
			// subject command, send even to internal domains
			if (fbMatchSubjectCommand("test.test.test")) {
				// With the test command, the domain is added before the skip list is consulted, so
				// internal domains get checked too.
				lsRecipients.Add(sDomain);
				return;
			}
			
			// is it an internal domain?
			if (! fbConfigFieldMatch (lsSkipDs, sDomain)) {
					lsRecipients.Add(sDomain);
			}
		}
		
		// allow Regexp syntax in ConfigFile options like SkipDomains or NotFroms
		// @parm lsMatches Regexp strings imported from Config file
		// @parm sString string to evaluate
		private bool fbConfigFieldMatch(List<string> lsMatches, string sString) {
			// The first matching entry wins, and an empty list matches nothing.
			foreach (string sMatch in lsMatches) {
				if (fbStringMatch (sString, sMatch)) {
					return true;
				}
			}
			return false;
		}
		// @parm sString the string to evaluate
		// @parm sMatch Regexp string from Config file
		private bool fbStringMatch(string sString, string sMatch) {
			// Entries starting with '/' are regexes wrapped in slashes, which are stripped before
			// matching, so "/(?i)abc/" matches with "(?i)abc". Any other entry has to equal the
			// string exactly. flsConfigRegexParse never stores an empty entry, so the first
			// character always exists for its entries.
			if (sMatch [0] == '/') {
				// Regex.IsMatch is unanchored, so a pattern matches anywhere in the string unless
				// it uses ^ and $.
				if (Regex.IsMatch (sString, sMatch.Substring (1, sMatch.Length - 2))) {
					return true;
				}
			} else if (sString == sMatch) {
				return true;
			}
			return false;
		}
		// produce a list of Regexp strings from Config file
		private List<string> flsConfigRegexParse(string sNode) {
			List<string> lsResult = new List<string> ();
			// Entries are split on whitespace, commas and semicolons, with empty pieces dropped,
			// so "a.com, b.com;c.com" gives three entries.
			foreach (string sArg in Regex.Split (sNode, @"[\s,;]+").Where(s => s != String.Empty)) {
				// Regexp syntax: /pattern/flags becomes /(?flags)pattern/
				if (sArg [0] == '/') {
					string sPattern = sArg;
					// "/abc/i" splits into "", "abc" and "i" and becomes "/(?i)abc/". An entry
					// without flags is kept as written.
					string[] asRegex = sArg.Split ('/');
					if (asRegex.Length > 2 && asRegex [2].Length > 0) {
						sPattern = "/(?" + asRegex [2] + ")" + asRegex [0] + asRegex [1] + "/";
					}
					try {
						// test out that the regexp compiles
						Regex.Match ("", sPattern);
						// The pattern is compiled once here only to reject invalid syntax. A
						// rejected entry is reported and left out.
						lsResult.Add (sPattern);

					} catch (ArgumentException e) {
						// error popup here for bad regexp
						MessageBox.Show ("Config File skipping bad regex \"" + sPattern + "\": " + e.Message);
					}
				} else {
					// Plain entries are lowercased so they can match domains, which fAddAddress
					// also lowercases.
					lsResult.Add (sArg.ToLower ());
				}
			}
			return lsResult;

		}
		
		// @parm: url
		// @pass: config node to parent function, or set bDisable if there is a problem
		private bool fbProcessConfigFile(string url)
		{
			if(url[url.Length-1] == '?') {
				url = url + "UiD=" + WebUtility.UrlEncode(sVersion + ":" + sUID);
			}

			try {
				// fxFetchXML reports errors through slot 0 of asResults and uses request slot 0,
				// so both are reset to one slot.
				asResults = new string[1];
				axRequests = new HttpWebRequest[1];
				XmlDocument xmlDocument = fxFetchXML (0, url, 0, false);

				// popup error here for connection error
				if (! string.IsNullOrEmpty (asResults [0])) {
					// A message in slot 0 means the fetch failed, so the add-in is disabled
					// without parsing anything.
					MessageBox.Show(asResults[0]);

					// bad news, disable 
					bDisabled = true;

					return false;
				}

				fLoadConfig (xmlDocument);

			} catch (System.Exception e) {
				// Any exception while loading or applying settings disables checking for
				// TurnOffSec seconds, or until the next load if TurnOffSec is 0. That includes a
				// failed number parse and the checks at the end of fLoadConfig.
				MessageBox.Show((lTurnOffSec > 0 ? fsFixHoursXX(T_EmailSentryErrorTO) : T_EmailSentryErrorNoTO)
					+ Environment.NewLine + Environment.NewLine
					+ "Error: can't load ConfigFile: " + url
				                + Environment.NewLine
				                + e.Message + Environment.NewLine + asResults[0], "Error");
				// bad news, disable 
				bDisabled = true;
				dtTurnBackOn = (lTurnOffSec > 0 ? DateTime.Now.AddSeconds(lTurnOffSec) : DateTime.MaxValue);

				return false;
			}
			return true;
		}
		
		// check subject lines for magic commands
		private bool fbDo_SubjectCommands() {
			// fullerrors command
			if (fbMatchSubjectCommand("fullerrors.fullerrors.fullerrors")) {
				// Only the first matching command runs. Every command returns true, which keeps
				// that send cancelled.
				bFULLERRORS = true;
				MessageBox.Show("FullErrors turned on");
				return true;
			}
			// version build check command
			else if (fbMatchSubjectCommand("version.version.version")) {
				MessageBox.Show(sVersion + " built: " + sBuildDate);
				return true;
			}
			// skiptest command - run lsSkipDomains checks
			else if (fbMatchSubjectCommand("skiptest.skiptest.skiptest")) {
				String domain;
				Boolean skipped;
				foreach (Recipient oRecipient in oMail.Recipients) {
					// Each recipient's domain is the text after the first '@', lowercased. One
					// recipient can match several skip entries and gets a line for each.
					domain = oRecipient.Address;
					domain = domain.Substring(domain.IndexOf("@") + 1).ToLower();
					skipped = false;
					foreach (string skipdomain in lsSkipDomains) {
						if (fbStringMatch (domain, skipdomain)) {
							skipped = true;
							// append a debugging line to the Email
							oMail.Body += "Domain \"" + domain + "\" matches skipdomain \"" + skipdomain + "\"" + Environment.NewLine;
						}
					}
					if (! skipped) {
						// append a debugging line to the Email
						oMail.Body += "Domain \"" + domain + "\" does not match any skipdomains" + Environment.NewLine;
					}
				}
				
				return true;
			}
			// update command
			else if (fbMatchSubjectCommand("update.update.update")) {
				InstallUpdateSyncWithInfo();
				return true;
			}
			else if (fbMatchSubjectCommand("uid.uid.uid")) {
				oMail.Subject = "EmailSentry UiD: " + sUID;
				return true;
			}
				
			// recipientdebug command
			else if (fbMatchSubjectCommand("recipients.recipients.recipients")) {
				// The body is replaced here, not appended to.
				oMail.Body = "Recipients: " + Environment.NewLine;
				foreach (Recipient oRecipient in oMail.Recipients) {
					if (oRecipient.AddressEntry != null && ! string.IsNullOrEmpty (oRecipient.AddressEntry.Address)) {
						oMail.Body += oRecipient.AddressEntry.Address + Environment.NewLine;
					}
				}
			
				oMail.Subject = "Recipients list";
				return true;
			}
				
			else if (fbMatchSubjectCommand("config.config.config")) {
				// The settings are appended to the draft body, and the key is not among them.
				oMail.Body += "Version: " + sVersion + " built: " + sBuildDate + Environment.NewLine;
				
				// dump all config options
				oMail.Body += "T_Title: " + T_Title + Environment.NewLine;
				oMail.Body += "T_Change: " + T_Change + Environment.NewLine;
				oMail.Body += "T_Delete: " + T_Delete + Environment.NewLine;
				oMail.Body += "T_Encrypt: " + T_Encrypt + Environment.NewLine;
				oMail.Body += "T_Send: " + T_Send + Environment.NewLine;
				oMail.Body += "T_TurnOff: " + T_TurnOff + Environment.NewLine;
				oMail.Body += "T_CheckingRecipient: " + T_CheckingRecipient + Environment.NewLine;
				oMail.Body += "T_Checking: " + T_Checking + Environment.NewLine;
				oMail.Body += "T_MoreInformation: " + T_MoreInformation + Environment.NewLine;
				oMail.Body += "T_TheseDomainsFailed: " + T_TheseDomainsFailed + Environment.NewLine;
				oMail.Body += "T_FAIL: " + T_FAIL + Environment.NewLine;
				oMail.Body += "T_OK: " + T_OK + Environment.NewLine;
				oMail.Body += "T_TIMEOUT: " + T_TIMEOUT + Environment.NewLine;
				oMail.Body += "T_NOTTESTED: " + T_NOTTESTED + Environment.NewLine;
				oMail.Body += "T_NewConfigFileSaved: " + T_NewConfigFileSaved + Environment.NewLine;
				oMail.Body += "T_EmailSentryErrorNoTO: " + T_EmailSentryErrorNoTO + Environment.NewLine;
				oMail.Body += "T_EmailSentryErrorTO: " + T_EmailSentryErrorTO + Environment.NewLine;
				oMail.Body += "T_WebServiceErrorNoTO: " + T_WebServiceErrorNoTO + Environment.NewLine;
				oMail.Body += "T_WebServiceErrorTO: " + T_WebServiceErrorTO + Environment.NewLine;
				oMail.Body += "sAskURL: " + sAskURL + Environment.NewLine;
				oMail.Body += "Install: " + (ApplicationDeployment.IsNetworkDeployed ? "ClickOnce" : "MSI") + Environment.NewLine;
				oMail.Body += "sUID: " + sUID + Environment.NewLine;
				oMail.Body += "sTRargs: " + sTRargs + Environment.NewLine;
				oMail.Body += "iMinScore: " + iMinScore + Environment.NewLine;
				oMail.Body += "iStatLevel: " + iStatLevel + Environment.NewLine;
				oMail.Body += "iWaitSec: " + iWaitSec + Environment.NewLine;
				oMail.Body += "lTurnOffSec: " + lTurnOffSec + Environment.NewLine;
				oMail.Body += "sMoreInfoURL: " + sMoreInfoURL + Environment.NewLine;
				oMail.Body += "sPopUpURL: " + sPopUpURL + Environment.NewLine;
				oMail.Body += "iCheckMultiMin: " + iCheckMultiMin + Environment.NewLine;
				oMail.Body += "iCheckMultiBatch: " + iCheckMultiBatch + Environment.NewLine;
				oMail.Body += "iCheckMultiMax: " + iCheckMultiMax + Environment.NewLine;
				oMail.Body += "iCheckParallelMin: " + iCheckParallelMin + Environment.NewLine;
				oMail.Body += "iCheckParallelBatch: " + iCheckParallelBatch + Environment.NewLine;
				oMail.Body += "iCheckParallelMax: " + iCheckParallelMax + Environment.NewLine;
				oMail.Body += "bFULLERRORS: " + bFULLERRORS + Environment.NewLine;
				oMail.Body += "bHideUID: " + bHideUID + Environment.NewLine;
				oMail.Body += "bAutoEncrypt" + bAutoEncrypt + Environment.NewLine;
				oMail.Body += "sEncryptOption: " + sEncryptOption + Environment.NewLine;
				oMail.Body += "bSendButton: " + bSendButton + Environment.NewLine;
				oMail.Body += "iHidePopUp: " + iHidePopUp + Environment.NewLine;
				oMail.Body += "lsSkipDomains: " + string.Join(";", lsSkipDomains) + Environment.NewLine;
				oMail.Body += "iTimeOut: " + iTimeOut + Environment.NewLine;
				oMail.Body += "sDebugFile: " + sDebugFile + Environment.NewLine;
				oMail.Body += "bFailSafeES: " + bFailSafeES + Environment.NewLine;
				oMail.Body += "bDisabled: " + bDisabled + Environment.NewLine;
				oMail.Body += "dtTurnBackOn: " + dtTurnBackOn + Environment.NewLine;
				oMail.Body += "sLogESResultURL: " + sLogESResultURL + Environment.NewLine;
				
				
				oMail.Subject = "EmailSentry configuration";
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Commands match the end of the subject, case-sensitively, and an empty subject matches
		/// none.
		/// </summary>
		private bool fbMatchSubjectCommand(string sString) {
			if (!string.IsNullOrEmpty (oMail.Subject) && oMail.Subject.EndsWith(sString)) {
				return true;
			}
			return false;
		}

		// @output: global liFailedIndexes
		// @parm: Use global List lsRecipients to check for failures
		// @passes: global asResults
		private Boolean fbCheckFailures() {
			// build list of indexes, and build text for richtextbox
			liFailedIndexes = new List<int>();
			// The progress form is replaced by a fresh one. fvMainProcess reads the button flags
			// from the field afterwards, so they come from this new form.
			form.Close();
			form.Dispose();
			form = fNewForm();

			// problem with webservice
			if (asResults[0] != null && asResults[0] != T_OK && asResults[0] != T_FAIL && asResults[0] != T_TIMEOUT && asResults[0] != T_NOTTESTED) {
				// Only slot 0 is tested. Any text there other than the four status strings counts
				// as a service error for the whole send, and the send stays cancelled.
				fDebug("showing webservice error message:" + asResults[0]);

				// Fill Progress Bar For "Problem Color" Aesthetics
				form.progressbarPB.Value = form.progressbarPB.Maximum;
				ModifyProgressBarColor.SetState (form.progressbarPB, 2);

				// Service messages are plain text starting with "EmailSentry ". The trial message
				// gets a link, and any other one disables checking for TurnOffSec seconds.
				if (asResults [0].StartsWith ("EmailSentry Trial must be enabled")) {
					// special case for Trial
					form.linklabelExtra.Text = "Enable Trial";
					form.linklabelExtra.Enabled = true;
					form.linklabelExtra.Visible = true;
					form.gsExtraLinkURL = "https://www.mailcheck.example/EmailSentryTrial?USERNAME=" + Environment.UserName + "&COMPUTERNAME=" + Environment.MachineName;
					form.richtextboxTB.Text = asResults [0] + "." + Environment.NewLine + "Click \"Enable Trial\" link above." + Environment.NewLine + Environment.NewLine;

				} else if (asResults[0].StartsWith("EmailSentry ")) {
					// special case for disable
					bDisabled = true;
					dtTurnBackOn = (lTurnOffSec > 0 ? DateTime.Now.AddSeconds(lTurnOffSec) : DateTime.MaxValue);
					form.richtextboxTB.Text = (lTurnOffSec > 0 ? fsFixHoursXX(T_EmailSentryErrorTO) : T_EmailSentryErrorNoTO) + Environment.NewLine + Environment.NewLine + asResults [0];

				} else {
					form.richtextboxTB.Text = (lTurnOffSec > 0 ? fsFixHoursXX(T_WebServiceErrorTO) : T_WebServiceErrorNoTO) + Environment.NewLine + Environment.NewLine + asResults [0];
				}
				
				// With fail-safe on and checking still enabled, TurnOff takes the place of Delete,
				// matching the error text that points the user to TurnOff.
				if (bFailSafeES && !bDisabled) {
					form.buttonDelete.Visible = false;
					form.buttonDelete.Enabled = false;
					form.buttonTurnOff.Visible = true;
					form.buttonTurnOff.Enabled = true;
					form.buttonTurnOff.Top = form.buttonDelete.Top;
				}

				form.richtextboxTB.Select(0, 0);
				form.richtextboxTB.ScrollToCaret();

				form.TopMost = true;
				form.ShowDialog();

				return true;
			}

			// Every slot that isn't exactly T_OK counts as a failure, TimeOut and NotTested
			// included.
			for (int i=0; i < lsRecipients.Count; i++) {
				// populate list of failures
				if (asResults[i] != T_OK)
				{
					liFailedIndexes.Add(i);
				}
			}

			// pass internal status check patterns, fallthrough
			if (liFailedIndexes.Count == 0 && !fbMatchSubjectCommand("test.test.test"))
				return false;

			// have to mention to user we found problems now
			fDebug("found failures (or test.test.test): ");

			// skip the pop-up, auto CtrlE
			if (bAutoEncrypt) {
				// AutoEncrypt skips the dialog. The flag set on the new form drives the Encrypt
				// branch in fvMainProcess.
				fDebug("doing AUTOENCRYPT");
				form.gbEncrypt = true;
				return true;
			}

			// Fill Progress Bar
			form.progressbarPB.Value = form.progressbarPB.Maximum;
			// A test run with no failures still shows the dialog so the user can pick a button.
			if (liFailedIndexes.Count == 0) {
				ModifyProgressBarColor.SetState (form.progressbarPB, 1);
			}
			else {
				ModifyProgressBarColor.SetState (form.progressbarPB, 2);
			}
			form.richtextboxTB.Text = T_TheseDomainsFailed;
			foreach (int iIndex in liFailedIndexes) {
				fDebug ("\t" + lsRecipients.ElementAt (iIndex) + ":" + asResults [iIndex]);
				form.richtextboxTB.AppendText (Environment.NewLine + lsRecipients.ElementAt (iIndex) + " " + asResults [iIndex]);
			}
			form.richtextboxTB.Select(0,0);
			form.richtextboxTB.ScrollToCaret();
			
			form.TopMost = true;
			form.ShowDialog();
			return true;
		}
		
		
		
		// utility functions
		
		private formForm fNewForm() {
			formForm form = new formForm();
			form.textboxVersion.Text = sVersion;
			
			if (!string.IsNullOrEmpty(sEncryptOption)) {
				form.buttonEncrypt.Enabled = true;
				form.buttonEncrypt.Visible = true;
			}
			
			if (! bSendButton) {
				form.buttonSend.Enabled = false;
				form.buttonSend.Visible = false;
			}
			
			// Title
			if (!string.IsNullOrEmpty (T_Title))
				form.Text = T_Title;
			
			// Checking
			if (!string.IsNullOrEmpty (T_Checking))
				form.richtextboxTB.Text = T_Checking;
			
			// Buttons
			if (!string.IsNullOrEmpty (T_Change))
				form.buttonChange.Text = T_Change;
			if (!string.IsNullOrEmpty (T_Delete))
				form.buttonDelete.Text = T_Delete;
			if (!string.IsNullOrEmpty (T_Encrypt))
				form.buttonEncrypt.Text = T_Encrypt;
			if (!string.IsNullOrEmpty (T_Send))
				form.buttonSend.Text = T_Send;
			if (!string.IsNullOrEmpty (T_TurnOff))
				form.buttonTurnOff.Text = T_TurnOff;
			
			// Other Labels
			if (!string.IsNullOrEmpty (T_CheckingRecipient))
				form.labelTitle.Text = T_CheckingRecipient;
			
			if (!string.IsNullOrEmpty (T_MoreInformation))
				form.linklabelMoreInformation.Text = T_MoreInformation;
			if (!string.IsNullOrEmpty (sMoreInfoURL)) {
				string sURI = sMoreInfoURL;
				if (sURI [sURI.Length - 1] == '?') {
					sURI = sURI + "UiD=" + WebUtility.UrlEncode (sVersion + ":" + sUID);
				}
				form.gsMoreInfoURL = sURI;
			
				}

			if (!string.IsNullOrEmpty (T_LogoImageLocation)) {
				form.labelTitle.Width = 417;
				form.labelTitle.Left = 209;
				form.pictureboxLogo.Visible = true;
				form.pictureboxLogo.ImageLocation = T_LogoImageLocation;
			}

			// This is the gap between the Send and Encrypt buttons. Without an encrypt option,
			// Send moves into Encrypt's place. When a button slot goes unused, the text area and
			// the controls placed with it shift by the same amount.
			int iMove = form.buttonSend.Top - form.buttonEncrypt.Top;
		
			if (string.IsNullOrEmpty(sEncryptOption)) {
				form.buttonSend.Top -= iMove;
				
				vFixControls (form, iMove);
			} else if (! bSendButton) {
				vFixControls (form, iMove);
			}
		
			return form;
		}
		
		/// <summary>
		/// Moves each control by iMove and grows the text box by the same amount, so its bottom
		/// edge stays where it was.
		/// </summary>
		private static void vFixControls (formForm form, int iMove) {
			form.linklabelExtra.Top -= iMove;
			form.linklabelMoreInformation.Top -= iMove;
			form.progressbarPB.Top -= iMove;
			form.richtextboxTB.Top -= iMove;
			form.richtextboxTB.Height += iMove;
		}
		
		// @parm: locate and exec "Encrypt" magic from external option field sString
		// @output: bool bCancel for handling by fvMainProcess, false if the option was applied
		private bool fExternalOption(string sOption)
		{
			// The prefix is matched case-insensitively, but the option is passed on in its
			// original case. An unknown prefix leaves the send cancelled.
			switch( sOption.ToLower() ) {
				case string s when s.StartsWith("subject:"):
					return fExternalOptionSubject(sOption);

				case string s when s.StartsWith("sensitivity:"):
					return fExternalOptionSensitivity(sOption);

				case string s when s.StartsWith("recipient:"):
					return fExternalOptionRecipient(sOption);
			}

			return true;
		}
		
		private void fDebug(string s) {
			if (string.IsNullOrEmpty(sDebugFile)) {
				return;
			}
			// An empty setting or the literal "Debug" writes nothing. Any other value is a file
			// path, and each line is appended to it with a timestamp, opening and closing the file
			// every time.
			if ( sDebugFile == "Debug" ) {
				return;
			} else {
				// Checking threads write at once in threaded mode, so they take turns at the file.
				lock (oDebugLock)
				using (StreamWriter sw = new StreamWriter(sDebugFile, true)) {
					sw.WriteLine (DateTime.Now.ToString ("yyyy-MM-dd_HH:mm:ss") + " " + s);
				}
			}
		}

		// keep the KEY out of debug logs
		private string fsHideKey(string sURL) {
			if (string.IsNullOrEmpty(sKey) || string.IsNullOrEmpty(sURL))
				return sURL;
			// The key is replaced in its URL-encoded form, which is how it appears in the request
			// URLs.
			return sURL.Replace(WebUtility.UrlEncode(sKey), "***");
		}
		
		private bool fExternalOptionSubject(string sOption)
		{
			// "subject:/pattern/replacement/" splits on '/' into exactly four parts. Any other
			// shape, including a pattern or replacement that contains '/', leaves the mail
			// unchanged and the send cancelled.
			string[] split = sOption.Split('/');
			if (split.Length != 4) {
				return true;
			}

			string sSubject = oMail.Subject;
			oMail.Subject = Regex.Replace(sSubject, split[1], split[2]);	

			fDebug("rewrote Subject from: " + sSubject);
			fDebug("rewrote Subject to: " + oMail.Subject);
				
			return false;
		}

		private bool fExternalOptionSensitivity(string sOption)
		{
			// "sensitivity:private" gives "private". An unknown value leaves the sensitivity as it
			// was but still lets the mail go.
			string sSensitivity = sOption.Split(':')[1];

			fDebug("change sensitivity from " + oMail.Sensitivity + " to " + sSensitivity);

			switch (sSensitivity.ToLower()) {
				case "normal":
					oMail.Sensitivity = Microsoft.Office.Interop.Outlook.OlSensitivity.olNormal;
					break;
				case "personal":
					oMail.Sensitivity = Microsoft.Office.Interop.Outlook.OlSensitivity.olPersonal;
					break;
				case "private":
					oMail.Sensitivity = Microsoft.Office.Interop.Outlook.OlSensitivity.olPrivate;
					break;
				case "confidential":
					oMail.Sensitivity = Microsoft.Office.Interop.Outlook.OlSensitivity.olConfidential;
					break;
			}

			return false;
		}
		
		private bool fExternalOptionRecipient(string sOption)
		{
			string[] split = sOption.Split('/');
			if (split.Length != 4) {
				return true;
			}

			string sons_to = "", sons_cc = "", sons_bcc = "";
			foreach (Recipient oRecipient in oMail.Recipients) {
				string sAddress = oRecipient.Address;
				string[] sAddyParts = sAddress.Split ('@');

				// Only recipients whose domain is among the failed ones are rewritten, using the
				// same "recipient:/pattern/replacement/" form as the subject option.
				foreach (int iIndex in liFailedIndexes) {
					if (sAddyParts [sAddyParts.Length - 1].ToLower () == lsRecipients.ElementAt (iIndex)) {
						// just modify string rather than recreate each recipient
						string sOldAddress = sAddress;
						sAddress = Regex.Replace (sOldAddress, split [1], split [2]);

						fDebug ("rewrote Domain: " + sOldAddress + "\tto: " + sAddress);
						break;
					}
				}

				// Types 1, 2 and 3 are Outlook's To, CC and BCC. A recipient of any other type is
				// left out of the rebuilt lines.
				switch (oRecipient.Type) {
				case 1:
					sons_to = sons_to + sAddress + ";";
					break;
				case 2:
					sons_cc = sons_cc + sAddress + ";";
					break;
				case 3:
					sons_bcc = sons_bcc + sAddress + ";";
					break;
				}
			}

			if (!string.IsNullOrEmpty (sons_to)) {
				sons_to = sons_to.TrimEnd (';');
			}
			if (!string.IsNullOrEmpty (sons_cc)) {
				sons_cc = sons_cc.TrimEnd (';');
			}
			if (!string.IsNullOrEmpty (sons_bcc)) {
				sons_bcc = sons_bcc.TrimEnd (';');
			}
			// Setting To, CC and BCC replaces the recipient list, and ResolveAll then resolves it
			// again.
			oMail.To = sons_to;
			oMail.CC = sons_cc;
			oMail.BCC = sons_bcc;
			oMail.Recipients.ResolveAll ();
						
			return false;
		}
		
		// remove dups
		private string fHandleDups(string arg)
		{
			Dictionary<string,string> dups = new Dictionary<string, string>();

			// The last value given for a name is kept, so "a=1&b=2&a=3" yields a=3 and b=2. A part
			// without '=' is kept bare.
			foreach (string s in arg.Split ('&') ) {
				string[] sub = s.Split ('=');
				if (sub.Length < 2) {
					fDebug("removing duplicate arg: " + sub[0]);
					dups[sub[0]] = null;
				}
				else {
					dups[sub[0]] = sub[1];
				}
			}
			
			string newarg = "";
			foreach (var kvp in dups) {
				if (kvp.Value == null) {
					newarg += kvp.Key + "&";
				}
				else { 
					newarg += kvp.Key + "=" + kvp.Value + "&";
				}
			}
			
			return newarg.TrimEnd ('&');
		}
		
			// @parm doc for XML interpretation
			// @output config options for this Class
			// @exception returns Exception upon connect or XML load failure
		private void fLoadConfig (XmlDocument xmlDocument)
		{
			// Only text directly inside elements under CONFIG is read, in document order, so a
			// later element overrides an earlier one. A CONFIGURL element loads another file at
			// that point: its settings override earlier ones, and its SKIPDOMAIN and NOTFROM
			// entries add to the lists.
			foreach (XmlNode xn in xmlDocument.SelectNodes("/CONFIG/*/text()")) {
				fDebug ("LoadConfig parsing: " + xn.ParentNode.Name + " = " + (xn.ParentNode.Name == "KEY" ? "***" : xn.Value));
				switch (xn.ParentNode.Name) {
					// @doc Configurations
					case "CONFIGURL":
						// load from server-level first
						fbProcessConfigFile (xn.Value.Trim ());
						break;
				
					// @doc Public Key to encrypt Digest
					case "PUBLICKEY":
						// The PEM key is turned into .NET RSA XML. Once it is set, each linear or
						// threaded check sends an encrypted checksum.
						xmlPublicKey = DecodePEMPublicKey (xn.InnerText.Trim ());
						break;
					case "KEY":
						sKey = xn.Value.Trim ();
						break;
				
					// @doc PopupURL can be used for Errors or Logging
					case "POPUPURL":
						sPopUpURL = xn.Value.Trim ();
						break;

					// @doc Link for implementing changes from pop-up form
					case "ASKURL":
						sAskURL = xn.Value.Trim ();
						break;
						
					// @doc logging POST URL
					case "LOGESRESULTURL":
						sLogESResultURL = xn.Value.Trim();
						break;
					// Types
					
					// @doc Web proxy
					case "PROXYURL":
						WebProxy wpWebProxy = null;
						try {
							wpWebProxy = new WebProxy (xn.Value.Trim ());
						} catch(UriFormatException e) {
							MessageBox.Show("Invalid WebProxy:" + e.Message,"Error");
						}
						if (wpWebProxy == null) {
							continue;
						}
						WebRequest.DefaultWebProxy = wpWebProxy;
						break;
				
					// @doc Debug
					case "DEBUGFILE":
						sDebugFile = xn.Value.Trim();
						break;
				
				
					// @doc Boolean
					case "DISABLE":
						// DISABLE also sets the re-enable time: never while the add-in stays
						// loaded when true, due at once when false.
						bDisabled = BoolParser.GetValue(xn.Value.Trim());
						dtTurnBackOn = (bDisabled ? DateTime.MaxValue : DateTime.MinValue);
						break;
					case "FAILSAFEES":
						bFailSafeES = BoolParser.GetValue(xn.Value.Trim());
						break;
					// An empty FULLERRORS or HIDEUID keeps the current value. The other switches
					// are always overwritten.
					case "FULLERRORS":
						// keep the current value if empty
						bFULLERRORS = string.IsNullOrEmpty(xn.Value.Trim()) ? bFULLERRORS : BoolParser.GetValue(xn.Value.Trim());
						break;
					case "HIDEUID":
						bHideUID = string.IsNullOrEmpty(xn.Value.Trim()) ? bHideUID : BoolParser.GetValue(xn.Value.Trim());
						break;
					case "SENDBUTTON":
						bSendButton = BoolParser.GetValue(xn.Value.Trim());
						break;
					case "AUTOENCRYPT":
						bAutoEncrypt = BoolParser.GetValue(xn.Value.Trim());
						break;
					case "HIDEPOPUP":
						iHidePopUp = Int32.Parse(xn.Value.Trim());
						break;
				
					case "ENCRYPTOPTION":
						sEncryptOption = xn.Value.Trim();
						break;


					// @doc int
					case "MINSCORE":
						iMinScore = Int32.Parse(xn.Value.Trim());
						break;
					case "STATLEVEL":
						iStatLevel = Int32.Parse(xn.Value.Trim());
						break;
					case "WAITSEC":
						iWaitSec = Int32.Parse(xn.Value.Trim());
						break;
					case "TURNOFFSEC":
						lTurnOffSec = Int64.Parse(xn.Value.Trim());
						break;
					case "TIMEOUT":
						iTimeOut = Int32.Parse(xn.Value.Trim());
						break;
				
					// @doc URLs
					case "MOREINFOURL":
						sMoreInfoURL = xn.Value.Trim();
						break;
				
					// @doc Option Sets
					case "SKIPDOMAIN": // appends together into a Config option multiple SkipDomains
						lsSkipDomains.AddRange(flsConfigRegexParse(xn.Value.Trim()));
						break;
				
					case "NOTFROM": // svc-whatever@whatever
						lsNotFroms.AddRange(flsConfigRegexParse(xn.Value.Trim()));
						break;
				
					case "CHECKMULTI":
						String sMulti = xn.Value.Trim();
						// CHECKMULTI and CHECKPARALLEL take "min,batch,max". A missing or
						// unreadable part keeps its previous value, so "4,,960" changes only min
						// and max.
						String[] asMulti = sMulti.Split(',');
						try {
							iCheckMultiMin = Int32.Parse (asMulti[0]);
						} catch ( Exception ) {}
						try {
							iCheckMultiBatch = Int32.Parse (asMulti[1]);
						} catch ( Exception ) {}
						try {
							iCheckMultiMax = Int32.Parse (asMulti[2]);
						} catch ( Exception ) {}
						break;
					case "CHECKPARALLEL":
						String sThreaded = xn.Value.Trim();
						String[] asThreaded = sThreaded.Split(',');
						try {
							iCheckParallelMin = Int32.Parse (asThreaded[0]);
						} catch ( Exception ) {}
						try {
							iCheckParallelBatch = Int32.Parse (asThreaded[1]);
						} catch ( Exception ) {}
						try {
							iCheckParallelMax = Int32.Parse (asThreaded[2]);
						} catch ( Exception ) {}
						break;
				
				
					// @doc URL translation strings
					case "T_Title":
						T_Title = xn.Value.Trim();
						break;
					case "T_Change":
						T_Change = xn.Value.Trim();
						break;
					case "T_Delete":
						T_Delete = xn.Value.Trim();
						break;
					case "T_Encrypt":
						T_Encrypt = xn.Value.Trim();
						break;
					case "T_Send":
						T_Send = xn.Value.Trim();
						break;
					case "T_TurnOff":
						T_TurnOff = xn.Value.Trim();
						break;
					case "T_CheckingRecipient":
						T_CheckingRecipient = xn.Value.Trim();
						break;
					case "T_MoreInformation":
						T_MoreInformation = xn.Value.Trim();
						break;
					case "T_Checking":
						T_Checking = xn.Value.Trim();
						break;
					case "T_TheseDomainsFailed":
						T_TheseDomainsFailed = xn.Value.Trim();
						break;
					case "T_FAIL":
						T_FAIL = xn.Value.Trim();
						break;
					case "T_OK":
						T_OK = xn.Value.Trim();
						break;
					case "T_TIMEOUT":
						T_TIMEOUT = xn.Value.Trim();
						break;
					case "T_NOTTESTED":
						T_NOTTESTED = xn.Value.Trim();
						break;
					case "T_NewConfigFileSaved":
						T_NewConfigFileSaved = xn.Value.Trim();
						break;
					case "T_EmailSentryErrorNoTO":
						T_EmailSentryErrorNoTO = xn.Value.Trim();
						break;
					case "T_EmailSentryErrorTO":
						T_EmailSentryErrorTO = xn.Value.Trim();
						break;					
					case "T_WebServiceErrorNoTO":
						T_WebServiceErrorNoTO = xn.Value.Trim();
						break;
					case "T_WebServiceErrorTO":
						T_WebServiceErrorTO = xn.Value.Trim();
						break;
				
					// @doc new Image for logo
					case "T_LogoImageLocation":
						T_LogoImageLocation = xn.Value.Trim();
						break;
				
					// Advanced Web Parameters
					default:
						// Any other element becomes an extra request parameter, with "a_" added
						// when missing. FOO with "x y" is appended as "&a_FOO=x+y".
						if (xn.ParentNode.Name.StartsWith ("a_")) {
							sTRargs = sTRargs + "&" + xn.ParentNode.Name + "=" + WebUtility.UrlEncode (xn.Value.Trim ());
						} else {
							fDebug("LoadConfig default (should deprecate)");
							sTRargs = sTRargs + "&a_" + xn.ParentNode.Name + "=" + WebUtility.UrlEncode (xn.Value.Trim ());
						}
						break;
				}
			}
			// These checks run after all elements are read. The exception is handled by
			// fbProcessConfigFile, which disables checking.
			if (iHidePopUp > 1 && ! bAutoEncrypt) {
				// protect against misconfigured setup
				throw new System.Exception("HidePopUp=2 requires AutoEncrypt");
			}
			if (bAutoEncrypt && string.IsNullOrEmpty (sEncryptOption)) {
				// protect against misconfigured setup
				throw new System.Exception("AutoEncrypt requires EncryptOption");
			}
		}
		
		private void ThisAddIn_Startup(object sender, EventArgs e) {
			Application.ItemSend += new ApplicationEvents_11_ItemSendEventHandler(Application_ItemSend);
		}

		private void ThisAddIn_Shutdown(object sender, EventArgs e) {
		}
		
		// @doc WAITSEC sleep function
		private void fWaitSec() {
			// WAITSEC is in seconds.
			Thread.Sleep(iWaitSec*1000);
		     fDebug("WaitSec thread fired");

			fForm_Button_Send_Enable ();
		}
		
		// @doc background thread to RalteVan
		private void fRalteVan() {
			Thread.Sleep(1);

			try {
				// send to ASK Server
				if (asRecipients.Length >= iCheckMultiMin && asRecipients.Length <= iCheckMultiMax) {
					// MULTI MODE
					
					// Progress Bar should be filled while waiting for Multiple
					fForm_ProgressBar1_SetMaximum (100);
					fForm_ProgressBar1_SetValue (25);
					fForm_Update ();
					Thread tProgressBarUpdate = new Thread (() => fProgressBarUpdate ()) {Name = "BarUpdate"};
					tProgressBarUpdate.Start ();
					
					// build multiple queries and execute through multi-mode (webapp is doing the work here)
					for (int i=1; i<= asRecipients.Length; i+=iCheckMultiBatch) {
						fDebug("RalteVan_Multi: " + i + " to " + (i+iCheckMultiBatch-1));
						fRalteVan_Multi(i);
					}

					// shut down progress bar, which has it's own thread to keep us from having to call for each RalteVan
					tProgressBarUpdate.Abort();
					// wait
					tProgressBarUpdate.Join();
					
				} else if (asRecipients.Length >= iCheckParallelMin && asRecipients.Length <= iCheckParallelMax) {
					// THREADED MODE
					for (int i=1; i<= asRecipients.Length; i+=iCheckParallelBatch) {
						fDebug("RalteVan_Threaded: " + i);
						fRalteVan_Threaded(i);
					}
				} else {
					fDebug("RalteVan_Linear: 1");
					fRalteVan_Linear();
				}

				// Closing the form ends the modal dialog in fvMainProcess.
				fForm_Close();
			}  catch ( Exception ) {
					
			}
		}

		// keep the progress bar moving in multi mode until aborted
		private void fProgressBarUpdate() {
			try {
				while (true) {
					// Each tick closes a third of the gap to 100, so from 25 the bar goes to 50,
					// 66, 77 and 84.
					fForm_ProgressBar1_SetValue (form.progressbarPB.Value + (100 - form.progressbarPB.Value) / 3);
					fForm_Update ();
					// Sleeps one second per batch, rounded up. 700 domains with a batch of 320
					// give (700+319)/320 = 3 seconds.
					Thread.Sleep ((asRecipients.Length + iCheckMultiBatch - 1) / iCheckMultiBatch * 1000);
				}
			} catch ( Exception ) {
			}
		}

		private void fRalteVan_Linear() {
			// LINEAR MODE (old way)
			for (int i=0; i < asRecipients.Length; i++) {
				fForm_richTextBox1_AppendText (Environment.NewLine + asRecipients [i]);
				fForm_Update ();
				
				int iRequest = 0;
				// Linear mode always uses request slot 0 and numbers the recipient from 1.
				fRalteVan_Target(iRequest, i+1);

				// 1/16/2019 truncate errors without ": " here for bFULLERRORS = false mode
				if (! bFULLERRORS && ! string.IsNullOrEmpty (asResults [i]) && asResults [i].IndexOf (":") > 0) {
					// Without FULLERRORS a result is cut at its first colon, so "ERR bad XML:
					// (url)..." becomes "ERR bad XML". A colon in the very first position is left
					// alone.
					asResults [i] = asResults [i].Substring (0, asResults [i].IndexOf (":"));
				}

				fForm_richTextBox1_AppendText (": " + asResults [i]);
				
				fForm_ProgressBar1_PerformStep();

				// Change Color of Progress Bar on failure
				if (asResults [i] != T_OK) {
					// Any result other than T_OK switches the bar to its failure state.
					fForm_ProgressBar1_SetColor (2);
				}
				fForm_Update ();
				
				// give foreground a chance to run
				Thread.Sleep(1);
			}
		}

		private void fRalteVan_Threaded(int iStartRecipient) {
			Thread[] atThreads = new Thread[Math.Min(asRecipients.Length, iCheckParallelBatch)];

			// reap finished threads and show their results, true if any are still running
			bool fReapThreads() {
				bool bAlive = false;
				for (int j = 0; j < atThreads.Length; j++) {
					if (atThreads [j] != null) {
						if (atThreads [j].IsAlive) {
							bAlive = true;
						} else {
							atThreads [j].Join ();
							atThreads [j] = null;
							// Slot j holds recipient number j + iStartRecipient, which is index j
							// + iStartRecipient - 1 in asResults.
							int ixRecipient = j + iStartRecipient - 1;
							fDebug ("reaped: " + j + asResults [ixRecipient]);
							if (! bFULLERRORS && ! string.IsNullOrEmpty (asResults [ixRecipient]) && asResults [ixRecipient].IndexOf (":") > 0) {
								asResults [ixRecipient] = asResults [ixRecipient].Substring (0, asResults [ixRecipient].IndexOf (":"));
							}
							fForm_richTextBox1_AppendText (Environment.NewLine + asRecipients [ixRecipient] + ": " + asResults [ixRecipient]);
							fForm_ProgressBar1_PerformStep ();
							if (asResults [ixRecipient] != T_OK) {
								fForm_ProgressBar1_SetColor (2);
							}
							fForm_Update ();
						}
					}
					Thread.Sleep (1);
				}
				return bAlive;
			}
				
			// Starts one thread per recipient in this batch, from iStartRecipient up to the batch
			// size or the last recipient. With a batch of 5 and 12 recipients, the calls start at
			// 1, 6 and 11.
			for (int i=iStartRecipient; i <= Math.Min(asRecipients.Length, (iStartRecipient+iCheckParallelBatch-1)); i++) {
				fDebug ("starting RalteVan_Target thread: " + i);

				// test value to pass by ref
				int iIndex = i;
				// Each thread gets its own axRequests slot, numbered from 0 within the batch, so
				// the UI thread can abort every request in flight. axRequests has
				// iCheckParallelMax slots, so a batch needs at most that many.
				atThreads [i - iStartRecipient] = new Thread(() => fRalteVan_Target(iIndex - iStartRecipient,iIndex)) { Name = "RalteVan_" + iIndex, IsBackground = true };
				atThreads [i - iStartRecipient].Start ();

				// reap finished threads on every loop
				fReapThreads();
			}
			// wait for all threads to finish
			bool bThreadsAlive = true;
			// Polls every 100 ms until all of this batch's threads are reaped, and only then does
			// the next batch start.
			while (bThreadsAlive) {
				fDebug ("waiting for threads");
				bThreadsAlive = fReapThreads();
				
				// 2/27/2019 let's back off this polling loop from 10ms->100ms
				if (bThreadsAlive) {
					Thread.Sleep (100);
				}
			}
		}

		private void fRalteVan_Target(int iRequest, int iRecipient) {
			string sThisAddress = asRecipients[iRecipient-1];

			// Building and sending a web request per email recipient domain
			
			// @doc EmailSentry HMAC is the MD5 hash of the address, UiD, MiD and time

			// get the current date and time in epoch seconds
			long epochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			
			byte[] utf8Data = Encoding.GetEncoding("UTF-8").GetBytes(sThisAddress+sUID+sMID+epochSeconds.ToString());
			// The checksum is the MD5 of address, UID, MID and Unix time concatenated, written as
			// 32 uppercase hex characters. The same address, UID, MID and time are sent alongside
			// it.
			string hmac = ByteArrayToString(new MD5CryptoServiceProvider().ComputeHash(utf8Data));
			
			// Without a public key, CHECKSUM is the literal "none". With one, it is the checksum
			// RSA-encrypted with PKCS#1 padding, then Base64 and URL-encoded.
			string sURL = sAskURL
				+ "?KEY=" + WebUtility.UrlEncode(sKey)
				+ "&CHECKSUM=" + (string.IsNullOrEmpty(xmlPublicKey) ? "none" : WebUtility.UrlEncode(Encrypt(hmac, xmlPublicKey)))
				+ "&EMAILADDRESS=" + WebUtility.UrlEncode (sUserAddress)
				+ "&EMAIL=" + WebUtility.UrlEncode (sThisAddress)
				+ "&UiD=" + WebUtility.UrlEncode(sUID)
				+ "&MiD=" + WebUtility.UrlEncode(sMID)
				+ "&TIME=" + WebUtility.UrlEncode(epochSeconds.ToString())
				+ sTRargs;

			fDebug("RalteVan_Target calling: " + fsHideKey(sURL));

			// This domain is never sent to the service and always comes back NotTested.
			if (sThisAddress.ToLower() == "notlstest.mailcheck.example") {
				// 6/21/2019 NotTested is now a signal for email to be sent
				fDebug("RalteVan_Target returning NOTTESTED due to notlstest.mailcheck.example");
				asResults[iRecipient-1] = T_NOTTESTED;
				return;
			}
			
			XmlDocument xml = fxFetchXML (iRequest, sURL, iRecipient-1, true);
			// if the domain fetch worked parse the confidence factor and set sresult
			if (xml == null) {
				fDebug("RalteVan_Target fetchXML null: " + asResults[iRecipient-1]);
				return;
			} 
				
			fDebug ("RalteVan_Target fetchXML: " + xml.OuterXml);
				
			XmlNode xn = xml.SelectSingleNode("//Error");
			
			// cases: an error, a timeout, a confidence factor
			if (xn != null ) {
				// Service messages are kept word for word. fbCheckFailures disables checking when
				// one lands in slot 0.
				if (xn.InnerText.StartsWith("EmailSentry ")) {
					// Tell the Service to disable itself for the timeout period.
					asResults[iRecipient-1] = xn.InnerText;
				} else if (xn.InnerText == "bad email target") {
					asResults[iRecipient-1] = T_FAIL;
				} else {
					fDebug("RalteVan_Target fetchXML returned error: " + xn.InnerText);
					asResults[iRecipient-1] = "WebService Error " +  xn.InnerText;
				}
			} else {
				// not an error - checking for other results
				xn = xml.SelectSingleNode("//TimeOut");
				if (xn != null && xn.InnerText == "1") {
					asResults[iRecipient-1] = T_TIMEOUT;
				// not a timeout - find ConfidenceFactor
				} else {
					// Either element name is accepted as the score.
					xn = xml.SelectSingleNode("//ConfidenceFactor | //ConfidenceQFactor");
					
					// damaged data
					if (xn == null) {
						fDebug("RalteVan_Target no CF: " + xml.OuterXml);
						asResults[iRecipient-1] = "ERR no ConfidenceFactor";
					} else {
						var sCF = xn.InnerText;
						fDebug ("RalteVan_Target parsed CF: " + sCF);
						
						// check XML node content for integer value
						if (sCF == null || ! regexInteger.IsMatch(sCF)) {
							fDebug("RalteVan_Target bad CF: " + sCF);
							asResults[iRecipient-1] = "ERR bad ConfidenceFactor";
						} else if (Int32.Parse(sCF) >= iMinScore) {
							asResults[iRecipient-1] = T_OK;
						} else {
							asResults[iRecipient-1] = T_FAIL;
						}
					}
				}
			}
				
			fDebug ("RalteVan_Target asResult(" + (iRecipient-1) + "): " + asResults[iRecipient-1]);
		}

		private void fRalteVan_Multi(int iStartRecipient) {
			// 1/15/2019 build the combined recipient list from lsRecipients - multimode only
			string sThisAddress = asRecipients[iStartRecipient-1];
			int iLastRecipient = Math.Min (asRecipients.Length, iStartRecipient + iCheckMultiBatch - 1);

			// Copies the batch's first slot over the rest of the batch, so one connection or
			// service error marks every domain in it. With start 1 and last 320, asResults[0] is
			// copied into indexes 1 to 319.
			void fSpreadResult() {
				for (int j = iStartRecipient; j < iLastRecipient; j++) {
					asResults [j] = asResults [iStartRecipient - 1];
				}
			}

			// The batch's domains are joined with commas into one EMAIL value. This request
			// carries no CHECKSUM.
			for (int i = iStartRecipient+1; i <= iLastRecipient; i++) {
				sThisAddress = sThisAddress + "," + asRecipients [i - 1];
			}

			// build the cryptographic digest
			// epoch should never be a negative number here, but use data types for UnixTimeSeconds anyway
			long epochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds ();
			byte[] utf8Data = Encoding.GetEncoding("UTF-8").GetBytes(sThisAddress+sUID+sMID+epochSeconds.ToString());
			string hmac = ByteArrayToString(new MD5CryptoServiceProvider().ComputeHash(utf8Data));
			
			// build the URL to send
			string sURL = sAskURL
				+ "?KEY=" + WebUtility.UrlEncode (sKey)
				+ "&EMAILADDRESS=" + WebUtility.UrlEncode (sUserAddress) 
				+ "&EMAIL=" + WebUtility.UrlEncode (sThisAddress)
				+ "&UiD=" + WebUtility.UrlEncode(sUID)
				+ "&MiD=" + WebUtility.UrlEncode(sMID)
				+ "&TIME=" + WebUtility.UrlEncode (epochSeconds.ToString ())
				+ sTRargs;

			fDebug("RalteVan_Multi calling: " + fsHideKey(sURL));
			
			// connect or other error
			int iRequest = 0;
			XmlDocument xdErrors = fxFetchXML(iRequest, sURL, iStartRecipient-1, true);
			if (xdErrors == null) {
				fDebug("RalteVan_Multi fetchXML null: " + asResults[iStartRecipient-1]);
				fSpreadResult ();
				return;
			}
			
			// service messages
			XmlNode xnError = xdErrors.SelectSingleNode("/Errors/Error/text()");
			if (xnError != null) {
				fDebug("RalteVan_Multi fetchXML returned error: " + xdErrors.OuterXml);
				// Any Error element marks the whole batch NotTested.
				asResults[iStartRecipient-1] = T_NOTTESTED;
				fSpreadResult ();
				return;
			}
			
			// get our nodeset
			XmlNodeList xnl = xdErrors.SelectNodes ("//RalteVan");
			if (xnl == null || xnl.Count < 1) {
				fDebug("RalteVan_Multi fetchXML return invalid/empty nodelist:" + xdErrors.OuterXml);
				asResults[iStartRecipient-1] = "ERR webservice returned invalid/empty nodelist: " + xdErrors.ToString();
				fSpreadResult ();
				return;
			}

			// process Confidence Factor
			foreach (XmlNode xn in xnl) {
				fDebug("RalteVan_Multi processing node: " + xn.OuterXml);
				
				// get the email address of this entry
				XmlNode xne = xn.SelectSingleNode("eMailAddress");
				if (xne == null) {
					fDebug("RalteVan_Multi nodelist no eMailAddress: " + xn.OuterXml);
					asResults[iStartRecipient-1] = "ERR webservice nodelist no eMailAddress: " + xn.ToString();
					fSpreadResult ();
					return;
				}
				
				string sRecipientEmail = xne.InnerText;
				// match it to the lsRecipents
				int ixRecipient = Array.IndexOf(asRecipients, sRecipientEmail);
				// Each node is matched to a domain by exact, case-sensitive text. A node naming an
				// unknown domain marks the whole batch as an error.
				if (ixRecipient < 0) {
					fDebug ("RalteVan_Multi invalid eMailAddress: " + xn.OuterXml);
					asResults [iStartRecipient - 1] = "ERR webservice invalid eMailAddress: " + xn.ToString ();
					fSpreadResult ();
					return;
				}

				// A node without a score, or with one that isn't an integer, stops processing of
				// the remaining nodes in this response.
				XmlNode xnCF = xn.SelectSingleNode ("ConfidenceFactor | ConfidenceQFactor");
				if (xnCF == null) {
					fDebug("RalteVan_Multi nodelist no CF: " + xn.OuterXml);
					asResults[ixRecipient] = "ERR webservice nodelist no CF: " + xn.ToString();
					return;
				}
				
				// use the xpath node string instead of all the child nodes behind it
				string sNCF = xnCF.InnerText;
				fDebug ("RalteVan_Multi: " + sRecipientEmail + "=" + sNCF);
				
				// check XML node content for integer value
				// 2/26/2019 ConfidenceQFactor is forcing negative ConfidenceFactors to
				// ConfidenceQFactor=0 but we don't track it that closely anyway
				if (sNCF == null || ! regexInteger.IsMatch(sNCF)) {
					fDebug("RalteVan_Multi bad ConfidenceFactor: " + xn.OuterXml);
					asResults[ixRecipient] = "ERR bad ConfidenceFactor";
					return;
				}

				if (Int32.Parse(sNCF) >= iMinScore) {
					asResults [ixRecipient] = T_OK;
				} else {
					asResults [ixRecipient] = T_FAIL;
				}
				fDebug ("RalteVan_Multi asResults["+ixRecipient+"]: " + asResults[ixRecipient]);
				fForm_richTextBox1_AppendText (Environment.NewLine + asRecipients [ixRecipient] + ": " + asResults [ixRecipient]);

				// Change Color of Progress Bar on failure
				if (asResults [ixRecipient] != T_OK) {
					fDebug("RalteVan_Multi changing progress bar color");
					fForm_ProgressBar1_SetColor (2);
				}
				fForm_Update();

			}
		}
		
		// clean up functions moved from fetchURL that don't need access to the rest of the class
		
		private XmlDocument fxFetchXML(int iRequest, string sURL, int ixRecipient, bool bPost)
		{
			string sResponse = fsFetchURL(iRequest, sURL, ixRecipient, bPost);
			// if it's empty then fxFetchXML doesn't care why, since fsFetchURL has taken
			// care of it for i.e. timeout
			if (string.IsNullOrEmpty (sResponse)) {
				// fsFetchURL has usually stored its own error already, so this only fills a slot
				// that is still empty.
				if (string.IsNullOrEmpty (asResults [ixRecipient])) {
					asResults [ixRecipient] = "ERR empty return: " + sURL;
				}

				return null;
			}

			// handle EmailSentry Service Messages (not XML)
			if (sResponse.StartsWith ("EmailSentry ")) {
				// A plain-text service message is stored as the result, and no XML is parsed.
				asResults [ixRecipient] = sResponse;

				return null;
			}

			// convert Response string to xdoc
			XmlDocument xdoc = new XmlDocument ();
			xdoc.PreserveWhitespace = true; // keep \n new lines
			// With no resolver, DTDs and external entities in the response are not fetched.
			xdoc.XmlResolver = null;
			

			try { 
				xdoc.LoadXml(sResponse);
			} catch ( Exception e ) {
				asResults[ixRecipient] = "ERR bad XML: (" + sURL + "): " + e.Message + Environment.NewLine + sResponse;
				return null;
			}

			return xdoc;
		}
		
		private string fsFetchURL(int iRequest, string sURL, int ixRecipient, bool bPost) {
			if (fbFetchURL_BuildRequest(iRequest, sURL, ixRecipient, bPost)) {
				return fsFetchURL_Response (iRequest, ixRecipient);
			}

			return null;
		}

		private bool fbFetchURL_BuildRequest(int iRequest, string sURL, int ixRecipient, bool bPost) {
			if (!string.IsNullOrEmpty (sDebugFile)) {
				// The proxy is looked up only for the debug log, to show when a request goes
				// through one.
				Uri uriProxied = WebRequest.DefaultWebProxy.GetProxy (new Uri (sURL));

				if (sURL != uriProxied.AbsoluteUri) {
					fDebug ("FetchURL: " + fsHideKey (sURL) + Environment.NewLine + "via: " + uriProxied.AbsoluteUri);
				} else {
					fDebug ("FetchURL: " + fsHideKey (sURL));
				}
			}

			try {
				string[] split = sURL.Split ('?');
				// 1/15/2019 using a POST so that all the variable overhead is out of the URL for multimode
				axRequests [iRequest] = (HttpWebRequest)WebRequest.Create (bPost ? split[0] : sURL);

				// Timeout is given in seconds in the config, so 30 gives 30000 ms.
				axRequests [iRequest].Timeout = iTimeOut * 1000; // convert to milliseconds
				axRequests [iRequest].Referer = "PC-CsOA";

				// For POST, the query string moves into a form-encoded body and the request goes
				// to the part before '?'. GET keeps the full URL.
				if (bPost && split.Length > 1) {
					byte[] data = Encoding.ASCII.GetBytes (split [1]);

					axRequests [iRequest].Method = "POST";
					axRequests [iRequest].ContentType = "application/x-www-form-urlencoded";
					axRequests [iRequest].ContentLength = data.Length;

					using (var stream = axRequests [iRequest].GetRequestStream ()) {
						stream.Write (data, 0, data.Length);
						stream.Close ();
					}
				}
				
			} catch ( Exception e ) {
				// A negative index, used for the result log, means there is no result slot to
				// write to.
				if (ixRecipient >= 0) {
					asResults [ixRecipient] = "ERR WebRequest " + e.Message;
				}
				return false;
			}

			return true;
		}

		// @retval returns the response string, otherwise set *sresult
		private string fsFetchURL_Response(int iRequest, int ixRecipient) {
			HttpWebResponse hwr;
			try {
				hwr = (HttpWebResponse)axRequests [iRequest].GetResponse ();
			} catch (WebException we) when (we.Status == WebExceptionStatus.Timeout) {
				// A timeout gets a readable message instead of the exception text.
				asResults [ixRecipient] = "RalteVan testing service is unreachable.";

				try {
					// if we don't do this, the background thread won't exit! 
					axRequests [iRequest].Abort ();
					// Clearing the slot keeps the abort loop in fvMainProcess away from a finished
					// request.
					axRequests [iRequest] = null;
				} catch ( Exception ) {}

				return null;
			} catch ( Exception e ) {
				asResults[ixRecipient] = "ERR WebResponse " + e.Message;
				try {
					// if we don't do this, the background thread won't exit! 
					axRequests [iRequest].Abort ();
					axRequests [iRequest] = null;
				} catch ( Exception ) {}
				return null;
			}

			if (hwr.StatusCode != HttpStatusCode.OK) {
				asResults [ixRecipient] = "ERR WebStatus " + hwr.StatusCode + " = " + hwr.StatusDescription;
				try {
					// if we don't do this, the background thread won't exit! 
					axRequests [iRequest].Abort ();
				} catch ( Exception ) {}

				axRequests [iRequest] = null;
				return null;
			}

			string sResponse;
			try {
				Stream sResponseStream = hwr.GetResponseStream ();
				StreamReader srResponse = new StreamReader (sResponseStream);
				sResponse = srResponse.ReadToEnd ();
				sResponseStream.Close ();
				hwr.Close ();
			} catch ( Exception e ) {
				asResults[ixRecipient] = "ERR WebRead " + e.Message;
				try {
					// cleanup
					axRequests [iRequest].Abort ();
				} catch ( Exception ) {}

				axRequests [iRequest] = null;
				return null;
			}

			fDebug ("FetchURL result: " + hwr.StatusCode + ":" + sResponse);
			// The slot is cleared on success too, so only requests still in flight stay in
			// axRequests.
			axRequests [iRequest] = null;
			return sResponse;
		}

		private void fvFetchURL_NoResponse (int iRequest)
		{
			// Waits at most 100 ms for the log response. A timeout or any other error is ignored,
			// since the response isn't used.
			axRequests [iRequest].Timeout = 100; // milliseconds
			HttpWebResponse hwr = null;
			try {
				hwr = (HttpWebResponse)axRequests [iRequest].GetResponse ();
			} catch (Exception) {
				return;
			}
			try {
				hwr.Close();
			} catch (Exception ) {
			}
		}
		
		private string fsFixHoursXX(string message)
		{
			// Splits the turn-off period into hours and minutes for the XX:XX placeholder. 10800
			// seconds gives "3:00" and 5400 gives "1:30".
			long lHours = lTurnOffSec / 60 / 60;
			int iMinutes = (int)(lTurnOffSec / 60 - (lHours*60));
				
			return message.Replace ("XX:XX", lHours + ":" + iMinutes.ToString ("00"));
		}

		// attempt to make sure we know when we're on the main thread due to a million exceptions otherwise

		private delegate void fForm_Update_Delegate ();
		/// <summary>
		/// Background threads may not touch the form's controls. Each helper posts itself to the UI
		/// thread with BeginInvoke, which returns at once, and the second call, running on the UI
		/// thread, does the work.
		/// </summary>
		private void fForm_Update()
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_Update_Delegate(this.fForm_Update));
				return;
			}

			form.Update();
		}

		private delegate void fForm_Close_Delegate ();
		private void fForm_Close()
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_Close_Delegate(this.fForm_Close));
				return;
			}
			
			form.Close();
		}

		private delegate void fForm_richTextBox1_AppendText_Delegate (string s);
		private void fForm_richTextBox1_AppendText(string s)
		{
			if (form.InvokeRequired) {
				form.BeginInvoke (new fForm_richTextBox1_AppendText_Delegate(this.fForm_richTextBox1_AppendText), new object[]{ s});
				return;
			}
			
			form.richtextboxTB.AppendText(s);
		}

		private delegate void fForm_ProgressBar1_PerformStep_Delegate ();
		private void fForm_ProgressBar1_PerformStep()
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_ProgressBar1_PerformStep_Delegate(this.fForm_ProgressBar1_PerformStep));
				return;
			}

			form.progressbarPB.PerformStep();
		}
		
		private delegate void fForm_ProgressBar1_SetValue_Delegate (int i);
		private void fForm_ProgressBar1_SetValue(int i)
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_ProgressBar1_SetValue_Delegate(this.fForm_ProgressBar1_SetValue), new object[]{ i});
				return;
			}
			
			form.progressbarPB.Value = i;
		}
		
		private delegate void fForm_ProgressBar1_SetMaximum_Delegate (int i);
		private void fForm_ProgressBar1_SetMaximum(int i)
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_ProgressBar1_SetMaximum_Delegate(this.fForm_ProgressBar1_SetMaximum), new object[]{ i});
				return;
			}

			form.progressbarPB.Maximum = i;
		}

		private delegate void fForm_ProgressBar1_SetColor_Delegate (int i);
		private void fForm_ProgressBar1_SetColor(int i)
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_ProgressBar1_SetColor_Delegate(this.fForm_ProgressBar1_SetColor), new object[]{ i});
				return;
			}
			ModifyProgressBarColor.SetState (form.progressbarPB, i);
		}

		private delegate void fForm_Button_Send_Enable_Delegate ();
		private void fForm_Button_Send_Enable()
		{
			if (form.InvokeRequired) {
				form.BeginInvoke(new fForm_Button_Send_Enable_Delegate(this.fForm_Button_Send_Enable));
				return;
			}
			form.buttonSend.Enabled = true;
		}

		// HMAC encryption with public key
		public static string Encrypt(string dataToEncrypt, string publicKeyString)
		{
			using (RSA publicKey = RSA.Create())
			{
				// converts to RSAParameter behind the scenes, too
				publicKey.FromXmlString (publicKeyString);
				
				byte[] bytesToEncrypt = Encoding.UTF8.GetBytes (dataToEncrypt);
				// PKCS#1 v1.5 padding limits the input to the key size in bytes minus 11, so a
				// 32-character checksum fits any key of 512 bits or more.
				return Convert.ToBase64String(publicKey.Encrypt(bytesToEncrypt, RSAEncryptionPadding.Pkcs1));
			}
		}

		// decode openssh public key generated by
		// openssl rsa -in private.pem -RSAPublicKey_out -out public.pem}
		public static string DecodePEMPublicKey(string pemstr)
		{
			byte[] byteResult = DecodeOpenSSLPublicKey(pemstr);
			
			// Input without the PEM markers or with bad Base64 gives null here.
			if (byteResult != null) {
				RSACryptoServiceProvider rsaResult = DecodeX509PublicKey(byteResult);

				// Exports the public part only.
				return rsaResult.ToXmlString (false);
			}
			return null;


		}

		// pass openssh pem public key
		// return x509 format public key
		public static byte[] DecodeOpenSSLPublicKey(string instr) {

			// read the string into the stream

			const String pempubheader = "-----BEGIN PUBLIC KEY-----";
			const String pempubfooter = "-----END PUBLIC KEY-----";
			string pemstr = instr.Trim();
			// Only text wrapped in exactly these markers is accepted. Convert.FromBase64String
			// ignores line breaks inside the body.
			if (! pemstr.StartsWith(pempubheader) || ! pemstr.EndsWith(pempubfooter) )
				return null;
 			StringBuilder sb = new StringBuilder (pemstr);
			sb.Replace (pempubheader, "");
			sb.Replace (pempubfooter, "");
			String pubstr = sb.ToString().Trim();
			byte[] x509key;
			try {
				x509key = Convert.FromBase64String(pubstr);
			} catch (FormatException) {
				return null;
			}

			return x509key;
		}
		
		// pass rsa public key in x509 format (same as .net?)
		// return rsa
		public static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key) {

			// encoded OID sequence for  PKCS #1 rsaEncryption szOID_RSA_RSA = "1.2.840.113549.1.1.1"
			byte[] SeqOID = { 0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x01,0x05,0x00 };
			byte[] seq = new byte[15];
			// read asn.1 stream
			// --read the asn encoding to access the key values
			BinaryReader reader = new BinaryReader (new MemoryStream(x509key));
			ushort twobytes = 0;
			try {
				twobytes = reader.ReadUInt16();
				if (twobytes == 33072) //data read as little endian order (actual data order for Sequence is 30 81)
					reader.ReadByte(); // advance 1 byte
				else if (twobytes == 33328) // data read as little endian order (actual data order for Sequence is 30 82)
					reader.ReadInt16(); // advance 2 bytes
				else
					return null;

				seq = reader.ReadBytes(15);       // read the Sequence OID
				// The algorithm identifier has to match byte for byte. Any mismatch, or a stream
				// that ends early, returns null.
				if (!CompareBytearrays(seq, SeqOID))    // make sure Sequence for OID is correct
					return null;

				twobytes = reader.ReadUInt16();
				if (twobytes == 33027) // data read as little endian order (actual data order for Bit String is 03 81)
					reader.ReadByte();    // advance 1 byte
				else if (twobytes == 33283)
					reader.ReadInt16(); // advance 2 bytes
				else
					return null;


				byte bt = reader.ReadByte();
				if (bt != 0x00)     // expect null byte next
					return null;

				twobytes = reader.ReadUInt16();
				if (twobytes == 33072) //data read as little endian order (actual data order for Sequence is 30 81)
					reader.ReadByte();    // advance 1 byte
				else if (twobytes == 33328) // data read as little endian order (actual data order for Sequence is 30 82)
					reader.ReadInt16();    // advance 2 bytes
				else
					return null;

				twobytes = reader.ReadUInt16();
				byte lowbyte = 0x00;
				byte highbyte = 0x00;

				if (twobytes == 33026)   // data read as little endian order (actual data order for Integer is 02 81)
					lowbyte = reader.ReadByte();    // read next bytes which is bytes in modulus
				else if (twobytes == 33282)  //data read as little endian order (actual data order for Integer is 02 82)
				{
					highbyte = reader.ReadByte();    //advance 2 bytes
					lowbyte = reader.ReadByte();
				}
				else
					return null;
				// The length bytes are big-endian in the key but BitConverter reads little-endian,
				// so they are placed low byte first. Length bytes 01 01 give 257, and dropping a
				// leading zero below leaves 256.
				byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
				int    modsize = BitConverter.ToInt32(modint, 0);

				byte firstbyte = reader.ReadByte();
				// Peeks at the first modulus byte without consuming it.
				reader.BaseStream.Seek(-1, SeekOrigin.Current);

				// A leading zero byte only keeps the ASN.1 integer positive. RSAParameters.Modulus
				// takes the unsigned magnitude, so that byte is skipped.
				if (firstbyte == 0x00)
				{  //if first byte (highest order) of modulus is zero, don't include it
					reader.ReadByte();    //skip this null byte
					modsize -= 1;   //reduce modulus buffer size by 1
				}

				byte[] modulus = reader.ReadBytes(modsize);   //read the modulus bytes

				if (reader.ReadByte() != 0x02)            //expect an Integer for the exponent data
					return null;
				// The exponent length is read as a single byte, so only short-form lengths are
				// handled.
				int expbytes = reader.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
				byte[] exponent = reader.ReadBytes(expbytes);

				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				RSAParameters RSAKeyInfo = new RSAParameters();
				RSAKeyInfo.Modulus = modulus;
				RSAKeyInfo.Exponent = exponent;
				rsa.ImportParameters(RSAKeyInfo);
				
				return rsa;

			} catch (SystemException ) {
				return null;
			} finally {
				reader.Close();
			}

		}

		private static void showBytes(String info, byte[] data ) {
			Console.WriteLine("{0}  [{1} bytes]", info, data.Length);
			for (int i = 1; i <= data.Length; i++) {
				Console.Write("{0:X2}  ", data[i-1]);
				if (i % 16 == 0)
					Console.WriteLine();
			}
			Console.WriteLine("\n\n");
		}

		private static bool CompareBytearrays(byte[] a, byte[] b)
		{
			// Arrays are equal only when they have the same length and the same bytes in the same
			// order.
			if (a.Length != b.Length)
				return false;
			int i = 0;
			foreach (byte c in a) {
				if (c != b[i])
					return false;
				i++;
			}
			return true;
		}

		public static string ByteArrayToString(byte[] arrInput)
		{
			int i;
			StringBuilder sOutput = new StringBuilder(arrInput.Length);
			for (i=0;i<arrInput.Length;i++) {
				// Two uppercase hex digits per byte, so 16 MD5 bytes give 32 characters.
				sOutput.Append(arrInput[i].ToString("X2"));
			}
			return sOutput.ToString();
		}

		#region VSTO Designer generated code
		/// <summary>
		/// This method is required to support the .NET Framework designer. Do not modify the contents of this method with the code editor.
		/// </summary>
		private void InternalStartup()
		{
			this.Startup += new System.EventHandler(ThisAddIn_Startup);
			this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
		}
		#endregion




		#region Variables
		private String sVersion = "V02.14";
		private static String sBuildDate = global::EmailSentry.Properties.Resources.BuildDate.TrimEnd (new char[] { '\r', '\n' });
		private static String sHost = "www";
		private static String sConfigURL = global::EmailSentry.Properties.Settings.Default.ConfigURL;
		private static String sAskURL = "https://" + sHost + ".mailcheck.example/AskEmailSentry";
		private String sMoreInfoURL = "https://" + sHost + ".mailcheck.example/EmailSentry/MoreInfo.html?";
		private String xmlPublicKey;
		private bool bNeedStartup = true;
		private String T_Title = string.Empty;
		private String T_Change = string.Empty;
		private String T_Delete = string.Empty;
		private String T_Encrypt = string.Empty;
		private String T_Send = string.Empty;
		private String T_TurnOff = string.Empty;
		private String T_CheckingRecipient = string.Empty;
		private String T_LogoImageLocation = string.Empty;
		private String T_Checking = string.Empty;
		private String T_MoreInformation = string.Empty;
		private String T_TheseDomainsFailed = "These domains failed RalteVan:";
		private String T_FAIL = "FAIL";
		private String T_OK = "OK";
		private String T_TIMEOUT = "TimeOut";
		private String T_NOTTESTED = "NotTested";
		private String T_NewConfigFileSaved = "New config file saved!" + Environment.NewLine + "Please close and re-open Outlook.";
		private String T_EmailSentryErrorNoTO = "****** EMAIL SECURITY TESTING HAS BEEN DISABLED ******" + Environment.NewLine + Environment.NewLine + "Restart Outlook to re-enable." + Environment.NewLine;
		private String T_EmailSentryErrorTO = "****** EMAIL SECURITY TESTING HAS BEEN DISABLED ******" + Environment.NewLine + Environment.NewLine + "It will re-enable in XX:XX hours.  Restart Outlook to re-enable sooner." + Environment.NewLine;
		private String T_WebServiceErrorNoTO = "****** EMAIL SECURITY CANNOT BE TESTED ******" + Environment.NewLine + Environment.NewLine + "due to the error below.  If this continues, use the" + Environment.NewLine + "TurnOff button to disable EmailSentry." + Environment.NewLine + "Restart Outlook to re-enable." + Environment.NewLine;
		private String T_WebServiceErrorTO = "****** EMAIL SECURITY CANNOT BE TESTED ******" + Environment.NewLine + Environment.NewLine + "due to the error below.  If this continues, use the" + Environment.NewLine + "TurnOff button to disable EmailSentry for XX:XX hours." + Environment.NewLine + "Restart Outlook to re-enable sooner." + Environment.NewLine;
		private String T_ConfigComplete = "EmailSentry configuration complete!" + Environment.NewLine + "Please restart Outlook to load new settings.";
		private String sTRargs = String.Empty;
		private int iMinScore = 90;
		private int iStatLevel = 2;
		private String sPopUpURL = String.Empty;
		//CheckMulti: single Link Check Server session to check lots of domains at once
		private int iCheckMultiMin = 4; // smallest number to use "multi mode"
		/// <summary>
		/// With these defaults, 1 to 3 domains are checked one by one, 4 to 960 go through multi
		/// mode in up to three batches of 320, and more than 960 are checked one by one again.
		/// </summary>
		private int iCheckMultiBatch = 320; // number of domains per batch
		private int iCheckMultiMax = 960; // 3 batches deep
		//CheckParallel: multiple Link Check Server session to check lots of domains at once
		private int iCheckParallelMin; // smallest number to use "threaded mode"
		/// <summary>
		/// Left at 0, the threaded range 0..0 never matches a list that reaches the check, because
		/// an empty list returns earlier. CHECKPARALLEL has to set all three values before threaded
		/// mode is used.
		/// </summary>
		private int iCheckParallelBatch; // number of domains per round
		private int iCheckParallelMax;
		// Ask the server for an encrypt now!
		private string sEncryptOption = "";
		private bool bSendButton = true;
		// because Outlook::Recipients doesn't have an array :( 
		private List<string> lsRecipients;
		/// <summary>
		/// Shared by the UI thread and all checking threads. asResults[i] belongs to
		/// asRecipients[i], and both are replaced on every send.
		/// </summary>
		private static string[] asRecipients = new string[1];
		private static string[] asResults = new string[1];
		/// <summary>
		/// Accepts a whole string of digits with an optional minus sign. Decimals and spaces fail.
		/// </summary>
		private static Regex regexInteger = new Regex("^-?\\d+$", RegexOptions.Compiled);
		private List<string> lsSkipDomains = new List<string> ();
		private List<string> lsNotFroms = new List<string> ();
		private int iTimeOut = 30;
		private bool bFailSafeES = true;
		private string sLogESResultURL = "https://csoa.mailcheck.example/LogESResult";
		/// <summary>
		/// Three hours by default, shown to the user as "3:00".
		/// </summary>
		private long lTurnOffSec = 10800;
		/// <summary>
		/// MinValue means the timed re-enable check is due at once whenever bDisabled is set
		/// without a new time.
		/// </summary>
		private DateTime dtTurnBackOn = DateTime.MinValue;
		private HttpWebRequest[] axRequests = new HttpWebRequest[1];
		// fields used by Recipient Checking routines subjected internally to exceptions (not passed by ref)
		private O.MailItem oMail;
		private formForm form;
		private object missing = Type.Missing;
		private String sUID = String.Empty;
		private String sMID = String.Empty;
		private String sKey = String.Empty;
		private String sUserAddress = String.Empty;
		private String sDebugFile = String.Empty;
		private object oDebugLock = new object();
		private String sResult = String.Empty;
		private bool bDisabled = false;
		private bool bFULLERRORS = false;
		private bool bHideUID = false;
		private bool bAutoEncrypt = false;
		private int iHidePopUp = 0;
		private int iWaitSec = 0;
		private List<int> liFailedIndexes = new List<int> ();
		#endregion
	}
}
