// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): only the members the
// add-in calls, plus what the stand-in Outlook host needs to build a mail and raise ItemSend.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

	public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

	public class Application
	{
		private readonly NameSpace session;

		public Application(string sAccount)
		{
			session = new NameSpace(new Recipient(new AddressEntry(sAccount, "SMTP", null), 1));
		}

		public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

		/// <summary>
		/// The argument is ignored here and the one session comes back for any name, where Outlook
		/// supports only "MAPI".
		/// </summary>
		public NameSpace GetNamespace(string Type) { return session; }

		public virtual void Quit() { }

		/// <summary>Raises ItemSend as Outlook does when the user clicks Send; true when the send was cancelled.</summary>
		protected bool SendItem(object Item)
		{
			bool bCancel = false;
			ItemSend?.Invoke(Item, ref bCancel);
			return bCancel;
		}
	}

	public class NameSpace
	{
		public NameSpace(Recipient currentUser) { CurrentUser = currentUser; }
		public Recipient CurrentUser { get; }
	}

	public class ExchangeUser
	{
		public string PrimarySmtpAddress { get; set; }
	}

	public class AddressEntry
	{
		/// <param name="members">The members of a distribution list ("MAPIPDL"); null for an address.</param>
		public AddressEntry(string address, string type, AddressEntries members)
		{
			Address = address;
			Type = type;
			Members = members;
		}
		public string Address { get; }
		public string Type { get; }
		public AddressEntries Members { get; }
		public ExchangeUser GetExchangeUser() { return Type == "EX" ? new ExchangeUser { PrimarySmtpAddress = Address } : null; }
	}

	public class AddressEntries : IEnumerable
	{
		private readonly List<AddressEntry> entries;
		public AddressEntries(IEnumerable<AddressEntry> entries) { this.entries = entries.ToList(); }
		public IEnumerator GetEnumerator() { return entries.GetEnumerator(); }
	}

	public class PropertyAccessor
	{
		private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
		private readonly AddressEntry entry;
		public PropertyAccessor(AddressEntry entry) { this.entry = entry; }

		public object GetProperty(string SchemaName)
		{
			if (SchemaName != PR_SMTP_ADDRESS || entry.Type != "SMTP")
				throw new ArgumentException("The property " + SchemaName + " is unknown or cannot be found.");
			return entry.Address;
		}
	}

	public class Recipient
	{
		/// <param name="type">1 To, 2 CC, 3 BCC.</param>
		public Recipient(AddressEntry entry, int type)
		{
			AddressEntry = entry;
			Type = type;
			PropertyAccessor = new PropertyAccessor(entry);
		}
		public string Address { get { return AddressEntry.Address; } }
		public AddressEntry AddressEntry { get; }
		public PropertyAccessor PropertyAccessor { get; }
		public int Type { get; }
	}

	public class Recipients : IEnumerable
	{
		internal readonly List<Recipient> list = new List<Recipient>();
		public int Count { get { return list.Count; } }
		public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
		public void Add(Recipient recipient) { list.Add(recipient); }
		/// <summary>
		/// This always gives true here and resolves nothing, where Outlook checks each recipient
		/// against its address books and gives false if any fails.
		/// </summary>
		public bool ResolveAll() { return true; }
	}

	public class MailItem
	{
		public string Subject { get; set; }
		public string Body { get; set; }
		public string SenderEmailAddress { get; set; }
		public OlSensitivity Sensitivity { get; set; }
		public Recipients Recipients { get; } = new Recipients();
		public bool Deleted { get; private set; }

		public string To { get { return fsGet(1); } set { fvSet(1, value); } }
		public string CC { get { return fsGet(2); } set { fvSet(2, value); } }
		public string BCC { get { return fsGet(3); } set { fvSet(3, value); } }

		/// <summary>
		/// This only sets a flag here, where Outlook moves the item to Deleted Items.
		/// </summary>
		public void Delete() { Deleted = true; }

		/// <summary>
		/// This gives addresses here, where Outlook's To, CC and BCC list the recipients' display
		/// names.
		/// </summary>
		private string fsGet(int iType)
		{
			return string.Join("; ", Recipients.list.Where(r => r.Type == iType).Select(r => r.Address));
		}

		// Setting To, CC or BCC replaces the recipients of that type from a ';'-separated list.
		private void fvSet(int iType, string sList)
		{
			Recipients.list.RemoveAll(r => r.Type == iType);
			foreach (string sAddress in (sList ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
				Recipients.Add(new Recipient(new AddressEntry(sAddress, "SMTP", null), iType));
		}
	}
}
