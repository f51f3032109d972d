/*
 * Sort order choice; PhotoComparer treats Ascending as its default.
 */
namespace PhotoLibrary
{
	public enum SortDirection{Ascending, Descending};
}
