/*
 * A SignalR hub that tracks connected clients and runs text commands they send, replying to the
 * calling client. Each connection gets a random number, kept in a static dictionary keyed by
 * connection id until it disconnects. Commands arrive as fields separated by carriage returns, run
 * on a background task, and may insert rows into the to_3rdparty table through one static
 * connection that all hub instances share. Every outgoing message carries a ticket number from a
 * shared, locked counter.
 */
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using TLibs;
using TWebApi;
using System;
using MySql.Data.MySqlClient;
using System.Collections.Concurrent;

namespace PayrollServer
{
	public class PayrollServerHub : Hub
	{
		
		public PayrollServerHub()
		{
		}

		public class ClientRec
		{
			public int RandId;
		}
		
		/// <summary>
		/// Static because SignalR creates a new hub instance per call, so per-connection data must
		/// live outside the instance.
		/// </summary>
		static ConcurrentDictionary<string, ClientRec> ClientRecs
		= new ConcurrentDictionary<string, ClientRec>();

		static volatile uint gTicketNo = 1000;
		static readonly object gTicketLock = new object();

		static TConnection connection = new TConnection();

		public override Task OnConnected()
		{
			int nRandId = (int)TLibs.TApp.GenerateRandom(1000, 9999);
			bool res = ClientRecs.TryAdd(Context.ConnectionId, new PayrollServer.PayrollServerHub.ClientRec()
			{
				RandId = nRandId
			});
			// Only the connecting client receives these two lines; the notice after them goes
			// through Broadcast, which also stores it as a row.
			Clients.Caller.broadcast(NextTicketNo(), "Client " + nRandId + " " + TApp.Database);
			Clients.Caller.broadcast(NextTicketNo(), string.Format("Server time {0}", DateTime.Now.ToString()));
			Broadcast("New client connected.");
			return base.OnConnected();
		}
		
		public override Task OnDisconnected(bool stopCalled)
		{
			ClientRec clientRec;
			ClientRecs.TryRemove(Context.ConnectionId, out clientRec);
			return base.OnDisconnected(stopCalled);
		}

		
		public static void AfterInitialize()
		{
		}

		// ------------------------------------------------------------------------

		public void ExecCmd(string data)
		{
			// Field 0 names the command and field 1 carries its argument; for example, message,
			// CR, hi splits into message and hi.
			string[] cmds = data.Split(new char[] { (char)13 });

			// The task is not awaited, so this returns before the command has run.
			System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Factory.StartNew(() => ProcessCommand(cmds));
		}

		void ProcessCommand(string[] cmds)
		{
			switch (cmds[0])
			{
				case "query":
					Clients.Caller.broadcast(NextTicketNo(), string.Format("Server time {0}", DateTime.Now.ToString()));
					break;
				case "message":
					// cmds[1] must contain the message user one wishes to report to the server
					Broadcast(cmds.Length == 1 ? string.Empty : cmds[1]);
					break;
				case "statement":
					SQLQuery(cmds);
					break;
				// Unknown command names are ignored without any reply.
				default:
					break;
			}
		}

		static uint NextTicketNo() {
			lock (gTicketLock) {
				// Cycles through 1000 to 1998: from 1000 the next value is 1001, and 1998 % 999 =
				// 0 gives 1000 again.
				gTicketNo = gTicketNo % 999 + 1000;
				return gTicketNo;
			}
		}

		static string SqlErrToText(Exception e)
		{
			string strErr = TApp.DebugInfo(e);
			string strInnerErrors = e.InnerException == null ? 
				string.Empty :
				TApp.DebugInfo(e.InnerException);
			// The source line is added only in debug mode; the combined text is both logged and
			// returned.
			string strTail = TApp.IsDebug ? "\r\n" + TApp.SourceLine(e) : string.Empty;
			string text = strErr + strInnerErrors + strTail;
			TService.log(text);

			return text;
		}

		void SendFeedback(string message)
		{
			Clients.Caller.feedback(NextTicketNo(), "Feedback: " + message);
		}

		void logException(Exception e)
		{
			Clients.Caller.feedback(NextTicketNo(), "Error: " + SqlErrToText(e));
		}

		void logError(string message)
		{
			Clients.Caller.feedback(NextTicketNo(), "Error: " + message);
		}

		void Broadcast(string message)
		{
			try {
				string id = Convert.ToString(TBase.scalar(
					connection
					, "INSERT INTO `to_3rdparty` SET `statement` = ?message; SELECT LAST_INSERT_ID()"
					, new MySqlParameter[] { new MySqlParameter("?message", message) }
				));
				// Only the caller gets the reply, prefixed with the id of the row just inserted.
				Clients.Caller.broadcast(NextTicketNo(), "#" + id + " " + message);
			}
			catch(Exception e)
			{
				logException(e);
			}
		}

		void SQLQuery(string[] cmds)
		{
			// With one field, Select now() is stored; with fewer than three fields, the statement
			// text is also stored as the result.
			string statement = cmds.Length == 1 ? "Select now()" : cmds[1];
			string resString = cmds.Length < 3 ? statement : cmds[2];
			try
			{
				bool res = TBase.query(
					connection
					, "INSERT INTO `to_3rdparty` ( `statement`, `result_2`) VALUES(?statement, ?result)"
					, new MySqlParameter[] {
						new MySqlParameter("?statement", statement),
						new MySqlParameter("?result", MySqlDbType.VarChar) { Value = resString }
					}
				);

			}
			catch (Exception e)
			{
				logException(e);
			}
		}
	}
}
