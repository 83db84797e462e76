/*
 * An extension check that treats a null array the same as an empty one.
 */
namespace Sydadex.Shared
{
	public static class ArrayExtensions
	{
		public static bool IsNullOrEmpty<T>(this T[] Array)
		{
			return Array == null || Array.Length == 0;
		}
	}
}
