using System;

namespace BinaryLib
{
  /// <summary>
  /// Stores a path with single quotes escaped for use in MySQL string literals.
  /// </summary>
  public class clsPaths
  { 
    //MySQL Paths need to be xlated before inserting. We
    //replace any "'" literals with "\'", unless the path is already escaped.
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
			// If the path already contains an escaped quote, it is left unchanged, so mixed
			// escaped and bare quotes remain as given.
			if (s.IndexOf("\\'") == -1 )
			{
        if (s.IndexOf("'") != -1) 
        {
          s = s.Replace("'", @"\'");
        }
			}
			return s;
		}
  }
}
