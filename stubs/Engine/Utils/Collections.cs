// Stand-in for the engine's small collection helpers: Set, Pair, ArrayAllocator and ListUtils.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Engine.Utils
{
	/// <summary>
	/// Set adds to HashSet an AddWithCheckAlreadyContained that simply calls Add, so a duplicate is
	/// ignored. ArrayAllocator builds a new array on each change, and removing the only element
	/// gives the shared ZeroArray.
	/// </summary>
	public class Set<T> : HashSet<T>
	{
		public Set()
		{
		}

		public Set( int capacity )
			: base( capacity )
		{
		}

		public void AddWithCheckAlreadyContained( T item )
		{
			Add( item );
		}

		/// <summary>
		/// A read-only copy of the current items.
		/// </summary>
		public ICollection<T> AsReadOnly()
		{
			return new ReadOnlyCollection<T>( new List<T>( this ) );
		}
	}

	public struct Pair<T1, T2>
	{
		T1 first;
		T2 second;

		public Pair( T1 first, T2 second )
		{
			this.first = first;
			this.second = second;
		}

		public T1 First
		{
			get { return first; }
		}

		public T2 Second
		{
			get { return second; }
		}
	}

	/// <summary>
	/// Grows and shrinks arrays by one element, replacing the array each time.
	/// </summary>
	public class ArrayAllocator<T>
	{
		static readonly T[] zeroArray = new T[ 0 ];

		public ArrayAllocator( int maxCachedLength, bool threadSafe, int cachedArraysPerLength )
		{
		}

		public T[] ZeroArray
		{
			get { return zeroArray; }
		}

		public void AddElement( ref T[] array, T element )
		{
			T[] newArray = new T[ array.Length + 1 ];
			Array.Copy( array, newArray, array.Length );
			newArray[ array.Length ] = element;
			array = newArray;
		}

		public void RemoveElementAt( ref T[] array, int index )
		{
			T[] newArray = array.Length == 1 ? zeroArray : new T[ array.Length - 1 ];
			Array.Copy( array, 0, newArray, 0, index );
			Array.Copy( array, index + 1, newArray, index, array.Length - index - 1 );
			array = newArray;
		}
	}

	public static class ListUtils
	{
		public static void SelectionSort<T>( IList<T> list, Comparison<T> comparison )
		{
			for( int n = 0; n < list.Count - 1; n++ )
			{
				int min = n;
				for( int k = n + 1; k < list.Count; k++ )
					if( comparison( list[ k ], list[ min ] ) < 0 )
						min = k;
				if( min != n )
				{
					T item = list[ n ];
					list[ n ] = list[ min ];
					list[ min ] = item;
				}
			}
		}
	}
}
