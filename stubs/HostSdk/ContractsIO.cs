// Stand-in for the loading server's SDK (Contracts, Contracts.IO, Contracts.Databases): file
// access that hands on to System.IO, the connector temp folder and the database handle.
using System;

namespace Contracts
{
    public class TempPathHelper
    {
        public static readonly TempPathHelper Instance = new TempPathHelper();

        public string TempPath
        {
            get { return System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SynergyConnectors")).FullName; }
        }
    }
}

namespace Contracts.IO
{
    public static class Path
    {
        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static char[] GetInvalidPathChars()
        {
            return System.IO.Path.GetInvalidPathChars();
        }

        public static char[] GetInvalidFileNameChars()
        {
            return System.IO.Path.GetInvalidFileNameChars();
        }
    }

    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }
    }

    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static void WriteAllText(string path, string contents)
        {
            System.IO.File.WriteAllText(path, contents);
        }

        public static void Delete(string path, bool throw_on_error)
        {
            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception)
            {
                if (throw_on_error)
                    throw;
            }
        }
    }
}

namespace Contracts.Databases
{
    public interface IDatabase : IDisposable
    {
    }
}
