using System;

namespace BinaryLib
{
  /// <summary>
  /// Stores a path with single quotes and backslashes escaped for use in MySQL string literals.
  /// </summary>
  public class clsPaths
  { 
    //MySQL Paths need to be xlated before inserting. We
    //replace any "\" with "\\" and any "'" literals with "\'".
    private string _path;

    public string Path
    {
      get { return _path; }
      set { _path = xlate(value); }
    }

    public clsPaths (string pth)
    {
      Path = pth;  
    }
    private string xlate(string s)
		{
			// Backslashes go first, so a path's own backslash before a quote stays a backslash.
			if (s.IndexOf("\\") != -1 )
			{
        s = s.Replace(@"\", @"\\");
			}
			if (s.IndexOf("'") != -1) 
			{
        s = s.Replace("'", @"\'");
			}
			return s;
		}
  }
}
