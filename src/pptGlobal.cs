namespace BinaryLib
{
    /// <summary>
    /// Settings shared by the whole library. The caller sets userConnect before using the table
    /// classes; clsMySqlLogin and the AddProc methods connect with it.
    /// </summary>
    public static class pptGlobal
    {
        public static string userConnect = "";
    }
}
