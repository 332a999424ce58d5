/*
 * Lets code enumerate a sequence that may be null.
 */
namespace CYDARIO.Elutator
{
	using System.Collections.Generic;
	using System.Linq;

	public static class IEnumerableHelper
	{
		#region Public Methods

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> list)
        {
            // A null input becomes an empty sequence, so a foreach over it runs zero times.
            return list ?? Enumerable.Empty<T>();
		}

		#endregion
	}
}
