// Part of the cloud stand-in (see CloudServer.cs): what it holds, in its data folder.
// accounts.txt: one account a line, TAB-separated: id, e-mail, password, first name, last name, avatar (files/...; optional); rewritten on edits.
// sessions.txt: the open sessions, one a line: token, account id, when it was opened (UTC).
// files/...: what the handlers store and GET /files/... serves (avatars, pictures).
// <name>.json: the records of an area (projects, issues, ...), a JSON array each: ReadRecords / WriteRecords.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LitJson;

namespace Cloud
{
	/// <summary>
	/// Every call rereads its file, so edits made on disk take effect at once. One lock serialises
	/// the reads and writes, and UpdateRecords holds it across read, change and write; the lock is
	/// re-entrant, so its nested ReadRecords and WriteRecords pass. A ticket leads to an account in
	/// two steps: first the first &amp;-separated part that is an open session token, then that
	/// session's account id looked up in accounts.txt. SaveAccount replaces the line whose first
	/// cell is the id, or appends one when there is none.
	/// </summary>
	public sealed class Account
	{
		public int Id;
		public string Email;
		public string Password;
		public string FirstName;
		public string LastName;
		public string Avatar; // the stored picture under files/, or null

		public string FullName
		{
			get { return (FirstName + " " + LastName).Trim(); }
		}
	}

	public sealed class Store
	{
		public readonly string Folder;
		readonly object sync = new object();

		public Store(string folder)
		{
			Folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(Folder);
			Directory.CreateDirectory(Path.Combine(Folder, "files"));
		}

		string AccountsPath { get { return Path.Combine(Folder, "accounts.txt"); } }
		string SessionsPath { get { return Path.Combine(Folder, "sessions.txt"); } }

		static List<string[]> readTable(string path)
		{
			var rows = new List<string[]>();
			if (!File.Exists(path))
				return rows;
			foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
				if (line.Trim().Length > 0 && !line.StartsWith("#"))
					rows.Add(line.Split('\t'));
			return rows;
		}

		static string cell(string[] row, int i)
		{
			return i < row.Length ? row[i].Trim() : string.Empty;
		}

		//----- accounts ---------------------------------------
		public List<Account> Accounts()
		{
			lock (sync)
			{
				var list = new List<Account>();
				foreach (var row in readTable(AccountsPath))
				{
					int id;
					int.TryParse(cell(row, 0), out id);
					var avatar = cell(row, 5);
					list.Add(new Account { Id = id, Email = cell(row, 1), Password = cell(row, 2), FirstName = cell(row, 3), LastName = cell(row, 4), Avatar = avatar.Length > 0 ? avatar : null });
				}
				return list;
			}
		}

		public Account AccountByEmail(string email)
		{
			return Accounts().FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
		}

		public Account AccountById(int id)
		{
			return Accounts().FirstOrDefault(a => a.Id == id);
		}

		/// <summary>The licence (licenses.json) of that id; null for none.</summary>
		public JsonData License(string id)
		{
			return ReadRecords("licenses").Cast<JsonData>().FirstOrDefault(l => l["id"].ToString() == id);
		}

		/// <summary>The first licence (licenses.json) that names the account among its members; null for none (or no account).</summary>
		public JsonData LicenseOf(Account account)
		{
			return account == null ? null : ReadRecords("licenses").Cast<JsonData>().FirstOrDefault(l =>
				l.ContainsKey("members") && l["members"].Cast<JsonData>().Any(m => string.Equals((string)m, account.Email, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>Writes an account's changed fields back into accounts.txt (the header comments stay).</summary>
		public void SaveAccount(Account account)
		{
			lock (sync)
			{
				var lines = File.Exists(AccountsPath) ? File.ReadAllLines(AccountsPath, Encoding.UTF8).ToList() : new List<string>();
				string row = string.Join("\t", new[] { account.Id.ToString(), account.Email, account.Password, account.FirstName, account.LastName, account.Avatar ?? string.Empty }).TrimEnd('\t');
				int i = lines.FindIndex(l => !l.StartsWith("#") && l.Split('\t')[0].Trim() == account.Id.ToString());
				if (i >= 0) lines[i] = row; else lines.Add(row);
				File.WriteAllLines(AccountsPath, lines, new UTF8Encoding(false));
			}
		}

		//----- sessions ---------------------------------------
		public string OpenSession(Account account)
		{
			lock (sync)
			{
				string token = Guid.NewGuid().ToString("N");
				File.AppendAllText(SessionsPath, token + "\t" + account.Id + "\t" + DateTime.UtcNow.ToString("s") + "\n");
				return token;
			}
		}

		public void CloseSession(string token)
		{
			lock (sync)
			{
				if (!File.Exists(SessionsPath))
					return;
				var lines = File.ReadAllLines(SessionsPath).Where(l => l.Split('\t')[0] != token).ToArray();
				File.WriteAllLines(SessionsPath, lines);
			}
		}

		/// <summary>The session token a ticket carries: the client sends "name&token&avatar&id"; a bare token is taken too.</summary>
		public string TokenOfTicket(string ticket)
		{
			if (string.IsNullOrEmpty(ticket))
				return null;
			lock (sync)
			{
				var tokens = new HashSet<string>(readTable(SessionsPath).Select(r => cell(r, 0)));
				return ticket.Split('&').FirstOrDefault(tokens.Contains);
			}
		}

		public Account AccountOfTicket(string ticket)
		{
			string token = TokenOfTicket(ticket);
			if (token == null)
				return null;
			int id;
			lock (sync)
				int.TryParse(readTable(SessionsPath).Where(r => cell(r, 0) == token).Select(r => cell(r, 1)).FirstOrDefault(), out id);
			return AccountById(id);
		}

		/// <summary>The open sessions' account e-mails (what the stand-in shows).</summary>
		public List<string> SessionEmails()
		{
			lock (sync)
				return readTable(SessionsPath).Select(r => { int id; int.TryParse(cell(r, 1), out id); var a = AccountById(id); return a != null ? a.Email : null; }).Where(e => e != null).ToList();
		}

		//----- files ---------------------------------------
		/// <summary>Stores bytes under files/ and answers the path GET serves them at ("files/...").</summary>
		public string SaveFile(string relativePath, byte[] content)
		{
			string path = Path.Combine(Folder, "files", relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
			return "files/" + relativePath.Replace('\\', '/');
		}

		/// <summary>The file a GET path names, if it lies under files/.</summary>
		public string PublicFile(string urlPath)
		{
			if (!urlPath.StartsWith("files/"))
				return null;
			string path = Path.GetFullPath(Path.Combine(Folder, Uri.UnescapeDataString(urlPath)));
			return path.StartsWith(Path.Combine(Folder, "files") + Path.DirectorySeparatorChar) ? path : null;
		}

		//----- records of an area ---------------------------------------
		/// <summary>The records kept in name.json (a JSON array; empty if none yet).</summary>
		public JsonData ReadRecords(string name)
		{
			lock (sync)
			{
				string path = Path.Combine(Folder, name + ".json");
				var data = File.Exists(path) ? JsonMapper.ToObject(File.ReadAllText(path, Encoding.UTF8)) : null;
				if (data == null || !data.IsArray)
				{
					data = new JsonData();
					data.SetJsonType(JsonType.Array);
				}
				return data;
			}
		}

		public void WriteRecords(string name, JsonData records)
		{
			lock (sync)
				File.WriteAllText(Path.Combine(Folder, name + ".json"), records.ToJson(), new UTF8Encoding(false));
		}

		/// <summary>Reads, changes and writes name.json under one lock.</summary>
		public T UpdateRecords<T>(string name, Func<JsonData, T> change)
		{
			lock (sync)
			{
				var records = ReadRecords(name);
				var result = change(records);
				WriteRecords(name, records);
				return result;
			}
		}
	}
}
