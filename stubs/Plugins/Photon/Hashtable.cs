// Stand-in for ExitGames.Client.Photon.Hashtable (Photon's property table): a Dictionary<object, object>
// whose indexer answers null for a missing key, as the game's callers expect.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object>
	{
		public new object this[object key]
		{
			get { object v; return key != null && TryGetValue(key, out v) ? v : null; }
			set { base[key] = value; }
		}

		public object this[string key]
		{
			get { return this[(object)key]; }
			set { this[(object)key] = value; }
		}
	}
}
