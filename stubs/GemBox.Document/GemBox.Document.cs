// Stand-in for the GemBox.Document PDF library, with only the members the connector calls. The
// licence check stays in force: no serial key is valid here, so loading a document always throws
// LicenseException, and there is no converter behind it.
using System;
using System.IO;

namespace GemBox.Document
{
    public class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
        }
    }

    public static class ComponentInfo
    {
        internal static string _serial_key;

        public static void SetLicense(string serial_key)
        {
            _serial_key = serial_key;
        }
    }

    public class SaveOptions
    {
        public static readonly SaveOptions PdfDefault = new SaveOptions();
    }

    public class DocumentModel
    {
        public static DocumentModel Load(string path)
        {
            throw new LicenseException($"The serial key '{ComponentInfo._serial_key}' is not valid.");
        }

        public void Save(Stream stream, SaveOptions options)
        {
            throw new LicenseException($"The serial key '{ComponentInfo._serial_key}' is not valid.");
        }
    }
}
