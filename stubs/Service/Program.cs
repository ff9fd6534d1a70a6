// Stand-in for the EmailSentry config, check and log service, on 127.0.0.1. A plain stand-in: the
// real service tests each domain's mail servers over the internet, which can't be done here, so the
// answer for each domain is what the person running it wrote in DATADIR/answers, one
// "domain answer" line each. It keeps no accounts and checks no key.
//   dotnet run --project stubs/Service -- PORT DATADIR
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Web;

if (args.Length < 2) {
	Console.Error.WriteLine("usage: dotnet run --project stubs/Service -- PORT DATADIR");
	return 2;
}
string sDir = args[1];
HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("stand-in EmailSentry service on http://127.0.0.1:" + args[0] + "/ with " + Path.GetFullPath(sDir));
object oLog = new object();
while (true) {
	HttpListenerContext context = listener.GetContext();
	_ = Task.Run(() => {
		try {
			(int iStatus, string sBody) = Answer(context.Request);
			context.Response.StatusCode = iStatus;
			byte[] data = Encoding.UTF8.GetBytes(sBody);
			context.Response.OutputStream.Write(data, 0, data.Length);
		} catch (Exception e) {
			Console.Error.WriteLine(e);
			context.Response.StatusCode = 500;
		} finally {
			context.Response.Close();
		}
	});
}

(int, string) Answer(HttpListenerRequest request)
{
	string sName = Path.GetFileName(request.Url.AbsolutePath);
	if (request.HttpMethod == "GET") {
		Console.WriteLine("get: " + request.Url.PathAndQuery);
		string sFile = Path.Combine(sDir, sName);
		return File.Exists(sFile) ? (200, File.ReadAllText(sFile)) : (404, "not found");
	}
	string sForm = new StreamReader(request.InputStream).ReadToEnd();
	if (sName == "LogESResult") {
		string sLine = HttpUtility.UrlDecode(sForm);
		lock (oLog) {
			File.AppendAllText(Path.Combine(sDir, "log"), sLine + "\n");
		}
		Console.WriteLine("log: " + sLine);
		return (200, "");
	}
	if (sName != "AskEmailSentry")
		return (404, "not found");

	var form = HttpUtility.ParseQueryString(sForm);
	Dictionary<string, string> answers = File.ReadAllLines(Path.Combine(sDir, "answers"))
		.Select(l => l.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries))
		.Where(a => a.Length == 2)
		.GroupBy(a => a[0].ToLower()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
	string sEmail = form["EMAIL"] ?? "";
	Console.WriteLine("ask: " + sEmail);

	// multi mode: no CHECKSUM, EMAIL is a comma list
	if (form["CHECKSUM"] == null) {
		StringBuilder sb = new StringBuilder("<RalteVans>");
		foreach (string sDomain in sEmail.Split(',')) {
			if (!answers.TryGetValue(sDomain.ToLower(), out string sScore) || !int.TryParse(sScore, out _))
				return (200, "<Errors><Error>" + SecurityElement.Escape(sDomain + ": " + (sScore ?? "bad email target")) + "</Error></Errors>");
			sb.Append("<RalteVan><eMailAddress>" + SecurityElement.Escape(sDomain) + "</eMailAddress><ConfidenceFactor>" + sScore + "</ConfidenceFactor></RalteVan>");
		}
		return (200, sb.Append("</RalteVans>").ToString());
	}

	string sPem = Path.Combine(sDir, "private.pem");
	if (File.Exists(sPem) && form["CHECKSUM"] != "none") {
		string sExpected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sEmail + form["UiD"] + form["MiD"] + form["TIME"])));
		string sGot;
		try {
			using RSA rsa = RSA.Create();
			rsa.ImportFromPem(File.ReadAllText(sPem));
			sGot = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(form["CHECKSUM"]), RSAEncryptionPadding.Pkcs1));
		} catch (Exception) {
			sGot = null;
		}
		if (sGot != sExpected)
			return (200, "<Error>bad checksum</Error>");
	}

	if (!answers.TryGetValue(sEmail.ToLower(), out string sAnswer))
		return (200, "<Error>bad email target</Error>");
	if (int.TryParse(sAnswer, out int iScore))
		return (200, "<Result><ConfidenceFactor>" + iScore + "</ConfidenceFactor></Result>");
	if (sAnswer == "timeout")
		return (200, "<TimeOut>1</TimeOut>");
	if (sAnswer.StartsWith("EmailSentry "))
		return (200, sAnswer);
	return (200, "<Error>" + SecurityElement.Escape(sAnswer) + "</Error>");
}
