/*
 * Compares objects by identity only, ignoring any overridden Equals or GetHashCode; one shared
 * Instance serves every use.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ROR_O.patches;

internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
{
	public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

	public bool Equals(T x, T y)
	{
		return x == y;
	}

	public int GetHashCode(T obj)
	{
		return RuntimeHelpers.GetHashCode(obj);
	}
}
