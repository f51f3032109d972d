namespace PhotoLibrary
{
	public enum SortDirection{Ascending, Descending};

	public enum FolderListPlacement{LeftSide, RightSide};
}
