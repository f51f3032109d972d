/*
 * Plain data holder for a folder's path, display name and image URL.
 */
namespace PhotoLibrary
{
	internal class FolderListItem
	{
		public string Path;
		public string Name;
		public string ImageUrl;
	}
}
