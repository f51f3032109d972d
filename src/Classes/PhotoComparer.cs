/*
 * Orders PhotoListItem objects by Name as a non-generic IComparer, ascending by default or in the
 * direction given to the constructor.
 */
using System;
using System.Collections;

namespace PhotoLibrary
{
	internal class PhotoComparer : IComparer  
	{
		private SortDirection m_direction = SortDirection.Ascending;

		public PhotoComparer()
		{
		}

		public PhotoComparer(SortDirection direction)
		{
			m_direction = direction;
		}

		int IComparer.Compare(Object x, Object y)
		{
			PhotoListItem photo1, photo2;

			photo1 = (PhotoListItem)x;
			photo2 = (PhotoListItem)y;

			// Nulls sort first when ascending and last when descending; non-null items swap
			// operands rather than negating the result.
			if(photo1 == null && photo2 == null)
				return(0);
			else if(photo1 == null && photo2 != null)
				return(m_direction == SortDirection.Ascending ? -1 : 1);
			else if(photo1 != null && photo2 == null)
				return(m_direction == SortDirection.Ascending ? 1 : -1);
			else	// neither is NULL
				return(m_direction == SortDirection.Ascending ? photo1.Name.CompareTo(photo2.Name) : photo2.Name.CompareTo(photo1.Name)); 
		}

	}
}
