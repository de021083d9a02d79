/*
 * Holds the server regions known by id and url, and ServerNodes.Find looks one up by its id.
 */
using System.Collections.Generic;

namespace vim
{
	/// <summary>A server region: its id and the address of its web API.</summary>
	public class ServerNode
	{
		public string id;
		public string url;

		public ServerNode()
		{
		}

		public ServerNode(string id, string url)
		{
			this.id = id;
			this.url = url;
		}

		public override string ToString()
		{
			return id + " (" + url + ")";
		}
	}

	/// <summary>The regions a server offers, and the one it picks by itself.</summary>
	public class ServerNodes
	{
		/// <summary>Id of the region of the old (v3) servers.</summary>
		public const string IdV3 = "v3";

		public ServerNode auto;
		public List<ServerNode> nodes = new List<ServerNode>();

		/// <summary>
		/// Exact, case-sensitive match on id; returns null when no node has that id.
		/// </summary>
		public ServerNode Find(string id)
		{
			return nodes.Find(n => n.id == id);
		}
	}
}
