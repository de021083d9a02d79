// Stand-in for the Unity engine (a host these machines lack): the members 001 calls; nothing renders.
namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }
	}
}
