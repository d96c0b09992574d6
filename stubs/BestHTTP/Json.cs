// Stand-in for BestHTTP's JSON namespace, written for this repository. The client imports
// BestHTTP.JSON without using its members; the smallest type keeps the import resolving.

namespace BestHTTP.JSON
{
	public static class Json
	{
	}
}
