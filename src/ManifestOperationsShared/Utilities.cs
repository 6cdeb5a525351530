using System;
using System.IO;

namespace NORSANEX.Manifests
	{
	// Generic utilities that have no other place to go
	public static class Utilities
		{
		// Given a path, makes sure it ends with a path separator
		public static String FastenDirectoryPath(String path)
			{
			String fastenedUrl = path;
			if (fastenedUrl == null) return null;

			// An already terminated path is returned unchanged, so repeated calls never add a
			// second separator.
			if (!fastenedUrl.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
				fastenedUrl += Path.DirectorySeparatorChar.ToString();
				}

			return fastenedUrl;
			}

		public static Uri FastenDirectoryUri(Uri uri)
			{
			Uri fastenedUrl = uri;
			if (fastenedUrl == null) return null;

			if (!fastenedUrl.LocalPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
				// Rebuilt from LocalPath alone. For example, C:\data becomes C:\data\ on Windows.
				fastenedUrl = new Uri(fastenedUrl.LocalPath + Path.DirectorySeparatorChar);
				}

			return fastenedUrl;
			}
		}
    }
