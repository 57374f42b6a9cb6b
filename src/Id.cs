/*
 * Holds one string field, uid, as a NetworkObject under alias "uid".
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Id : NetworkObject
	{
		[NetworkObjectAttributeAlias("uid")]
		public string uid;
	}
}
