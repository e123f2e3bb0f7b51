// Stand-in for ServiceAPILib. CoSenselockUtility is the licence held on the dongle: here it
// always refuses (Open answers false, no licence is granted, no update is taken), whatever it is
// given. CoLogHelper is a small working replacement of the service log: every helper in the
// process adds to one log, and ExportToFile writes it as an XML file.
using System;
using System.Collections.Generic;
using System.Xml;

namespace ServiceAPILib
{
    public enum LogStringType { lstInfo, lstEvent, lstError, ltLog }

    public enum LicenseFileStateInfo { Valid, Invalid, Expired, VersionMismatch, Outdated, Suspended }

    public interface IXMLDOMNode
    {
        string xml { get; }
    }

    public interface ILogHelper
    {
        void Log(LogStringType type, string text);
        void Write(LogStringType type, string text);
        void WriteData(string name, object data);
        void PostString(LogStringType type, string text);
        void PostData(string name, object data);
        void ExportToFile(string fileName);
    }

    public interface CoLogHelper : ILogHelper { }

    public class CoLogHelperClass : CoLogHelper
    {
        private static readonly List<Tuple<string, string, byte[]>> entries = new List<Tuple<string, string, byte[]>>();

        private static void Add(string kind, string name, byte[] data)
        {
            lock (entries)
                entries.Add(Tuple.Create(kind, name, data));
        }

        public void Log(LogStringType type, string text) { Add(type.ToString(), text, null); }
        public void Write(LogStringType type, string text) { Add(type.ToString(), text, null); }
        public void PostString(LogStringType type, string text) { Add(type.ToString(), text, null); }
        public void WriteData(string name, object data) { Add(null, name, (byte[])data); }
        public void PostData(string name, object data) { Add(null, name, (byte[])data); }

        /// <summary>
        /// Writes &lt;ServiceLog&gt; with an &lt;Entry type="..."&gt; per text and a
        /// &lt;Data name="..."&gt; per posted block, its bytes in base64.
        /// </summary>
        public void ExportToFile(string fileName)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("ServiceLog");
                lock (entries)
                {
                    foreach (Tuple<string, string, byte[]> entry in entries)
                    {
                        if (entry.Item1 != null)
                        {
                            writer.WriteStartElement("Entry");
                            writer.WriteAttributeString("type", entry.Item1);
                            writer.WriteString(entry.Item2);
                        }
                        else
                        {
                            writer.WriteStartElement("Data");
                            writer.WriteAttributeString("name", entry.Item2);
                            writer.WriteBase64(entry.Item3, 0, entry.Item3.Length);
                        }
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>The licence on the dongle. There is none here: every call refuses.</summary>
    public class CoSenselockUtilityClass
    {
        public bool Open(object dongleData) { return false; }
        public bool CheckLicense(object licenseIndex) { return false; }
        public void Close() { }
        public LicenseFileStateInfo LicenseFileState => LicenseFileStateInfo.Invalid;
        public uint LicenseFileUpdateIndex => 0;
        public object deviceSerial => new byte[0];
        public LicenseFileStateInfo CheckUpdateFile(IXMLDOMNode updateFile) { return LicenseFileStateInfo.Invalid; }
        public void UploadUpdate(IXMLDOMNode updateFile) { }
    }
}
