/*
 * Collects files under a directory whose extension appears in a synchronized list, recursing into
 * each subdirectory unless Recursive is false; parent files precede their children's.
 */
using System;
using System.IO;
using System.Collections;

namespace PhotoLibrary
{
	public class FileSearch
	{
		private ArrayList _extensions;
		private bool _recursive;

		public ArrayList SearchExtensions
		{
			get { return _extensions; }
		}

		public bool Recursive
		{
			get { return _recursive; }
			set { _recursive = value; }
		}

		public FileSearch()
		{
			_extensions = ArrayList.Synchronized(new ArrayList());
			_recursive = true;
		}

		public FileInfo[] Search(string path)
		{
			DirectoryInfo di = new DirectoryInfo(path);
			ArrayList files;

			files = new ArrayList();

			// scan the current directory
			foreach (FileInfo fi in di.GetFiles())
			{
				// Exact, case-sensitive match against FileInfo.Extension, which includes the
				// leading dot, so entries need the dot; an empty list returns nothing.
				if (_extensions.Contains(fi.Extension))
				{
					files.Add(fi);
				}
			}

			if (_recursive)
			{
				// scan all the child directories
				foreach (DirectoryInfo info in di.GetDirectories())
				{
					files.AddRange(Search(info.FullName));
				}
			}

			return (FileInfo[])files.ToArray(typeof(FileInfo));
		}
	}
}
