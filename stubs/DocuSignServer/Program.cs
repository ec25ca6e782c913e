// Stands in for the DocuSign service and its cloud token functions: runs DocuSignStandIn on 127.0.0.1 until Ctrl+C or SIGTERM.
//
// Usage: dotnet run --project stubs/DocuSignServer -- <port> [--data <account.json>]
//   Azure_Function_Url setting: http://127.0.0.1:<port>/api/  (POST GetToken, GetAzureConfiguration)
//   API base handed out in tokens (AccountBaseUri): http://127.0.0.1:<port>/restapi ; user info: /oauth/userinfo
//   Sender view (add signers, send): http://127.0.0.1:<port>/people/sender?envelopeId=<id>
//   A person's envelopes:  curl "http://127.0.0.1:<port>/people/inbox?email=<e-mail>"
//   Sign:                  curl -d "envelopeId=<id>&email=<e-mail>" http://127.0.0.1:<port>/people/sign
//   Decline with a reason: curl -d "envelopeId=<id>&email=<e-mail>&reason=<text>" http://127.0.0.1:<port>/people/decline
//   Run in the background: dotnet run --project stubs/DocuSignServer -- 8787 &
using System;
using System.Threading;

namespace DocuSignServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			int dataAt = Array.IndexOf(args, "--data");
			if (args.Length == 0 || !int.TryParse(args[0], out var port) || (dataAt >= 0 && dataAt + 1 >= args.Length))
			{
				Console.Error.WriteLine("usage: DocuSignServer <port> [--data <account.json>]");
				return 2;
			}
			using (var server = new DocuSignStandIn(dataAt >= 0 ? args[dataAt + 1] : null))
			{
				server.Trace = Console.WriteLine;
				server.Start(port);
				Console.WriteLine("DocuSign stand-in on " + server.BaseUrl + "  functions: " + server.FunctionUrl + "  API: " + server.ApiBaseUri + "  account: " + server.Account.AccountId);
				var done = new ManualResetEvent(false);
				Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
				AppDomain.CurrentDomain.ProcessExit += (sender, e) => done.Set();
				done.WaitOne();
			}
			return 0;
		}
	}
}
