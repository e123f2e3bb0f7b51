// Stand-in for CarExchangeStorageLib, the COM library of exchange storages, exchange data and
// KWP2000 / ISO-TP packets. A small working replacement: storages keep their items in order,
// packets build their positive responses, and a storage exports its items as XML.
using System;
using System.Collections.Generic;
using System.Xml;

namespace CarExchangeStorageLib
{
    public enum Packet_PacketType { Unknown, KWP2000, ISO15765, Scripted }

    public enum KWP2000Packet_PacketType { KWP2000_PacketType_PhysicalAddressing, KWP2000_PacketType_FunctionalAddressing }

    public enum ISOTPPacket_PacketType { ISOTP_PacketType_NormalAddressing, ISOTP_PacketType_ExtendedAddressing }

    public enum ISOTPPacket_TargetAddressType { ISOTP_TargetAddressType_Physical, ISOTP_TargetAddressType_Functional }

    public interface IXMLDOMNode
    {
        string xml { get; }
    }

    public interface IPacket
    {
        Packet_PacketType PacketType { get; }
        byte SID { get; set; }
        object data { get; set; }
        object IsEqualOption_DataVerificationMask { get; set; }
        void WriteXml(XmlElement parent, string name);
    }

    public interface IKWP2000Packet : IPacket
    {
        KWP2000Packet_PacketType KWP2000Type { get; set; }
        bool UseAdditionalLength { get; set; }
        object CreateEmptyPositiveResponse();
    }

    public interface CoKWP2000Packet : IKWP2000Packet { }

    public interface IISOTPPacket : IPacket
    {
        ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        ushort TargetAddress { get; set; }
        ushort SourceAddress { get; set; }
        object CreateEmptyPositiveResponse();
    }

    public interface CoISOTPPacket : IISOTPPacket { }

    /// <summary>What both packet kinds share: the service id, the data and the verification mask.</summary>
    public abstract class PacketBase : IPacket
    {
        public abstract Packet_PacketType PacketType { get; }
        public byte SID { get; set; }
        public object data { get; set; } = new byte[0];
        public object IsEqualOption_DataVerificationMask { get; set; }

        public virtual void WriteXml(XmlElement parent, string name)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            element.SetAttribute("type", PacketType.ToString());
            element.SetAttribute("sid", SID.ToString("X2"));
            element.SetAttribute("data", BitConverter.ToString((byte[])data ?? new byte[0]).Replace("-", ""));
            if (IsEqualOption_DataVerificationMask != null)
                element.SetAttribute("mask", BitConverter.ToString((byte[])IsEqualOption_DataVerificationMask).Replace("-", ""));
            parent.AppendChild(element);
        }
    }

    public class CoKWP2000PacketClass : PacketBase, CoKWP2000Packet
    {
        public override Packet_PacketType PacketType => Packet_PacketType.KWP2000;
        public KWP2000Packet_PacketType KWP2000Type { get; set; }
        public bool UseAdditionalLength { get; set; }

        /// <summary>A positive response carries the request's SID + 0x40 with the same addressing.</summary>
        public object CreateEmptyPositiveResponse()
        {
            return new CoKWP2000PacketClass { SID = (byte)(SID + 0x40), KWP2000Type = KWP2000Type, UseAdditionalLength = UseAdditionalLength };
        }
    }

    public class CoISOTPPacketClass : PacketBase, CoISOTPPacket
    {
        public override Packet_PacketType PacketType => Packet_PacketType.ISO15765;
        public ISOTPPacket_PacketType ISOTPPacketType { get; set; }
        public ISOTPPacket_TargetAddressType TargetAddressType { get; set; }
        public ushort TargetAddress { get; set; }
        public ushort SourceAddress { get; set; }

        /// <summary>The response goes back the other way: source and target swap.</summary>
        public object CreateEmptyPositiveResponse()
        {
            return new CoISOTPPacketClass
            {
                SID = (byte)(SID + 0x40),
                ISOTPPacketType = ISOTPPacketType,
                TargetAddressType = TargetAddressType,
                TargetAddress = SourceAddress,
                SourceAddress = TargetAddress
            };
        }
    }

    public interface IExchangeData
    {
        Packet_PacketType Packet_Type { get; }
        Packet_PacketType Type { get; }
        void WriteXml(XmlElement parent);
    }

    public interface IGeneralExchangeData : IExchangeData
    {
        IPacket Request { get; set; }
        IPacket Response { get; set; }
    }

    public interface CoExchangeData : IGeneralExchangeData { }

    public class CoExchangeDataClass : CoExchangeData
    {
        public IPacket Request { get; set; }
        public IPacket Response { get; set; }

        /// <summary>The packet type of the request, else of the response.</summary>
        public Packet_PacketType Packet_Type => (Request ?? Response)?.PacketType ?? Packet_PacketType.Unknown;

        public Packet_PacketType Type => Packet_Type;

        public void WriteXml(XmlElement parent)
        {
            XmlElement element = parent.OwnerDocument.CreateElement("Exchange");
            Request?.WriteXml(element, "Request");
            Response?.WriteXml(element, "Response");
            parent.AppendChild(element);
        }
    }

    public interface IScriptableExchangeData : IExchangeData
    {
        IExchangeData exchangeData { get; set; }
        void SetScriptEventByName(string name, string script);
        string GetScriptEventByName(string name);
        object Resolve();
    }

    public interface CoScriptableExchangeData : IScriptableExchangeData { }

    /// <summary>An exchange with script events attached; it may wrap a packet exchange or stand alone.</summary>
    public class CoScriptableExchangeDataClass : CoScriptableExchangeData
    {
        private readonly Dictionary<string, string> scriptEvents = new Dictionary<string, string>();

        public IExchangeData exchangeData { get; set; }
        public Packet_PacketType Packet_Type => Packet_PacketType.Scripted;
        public Packet_PacketType Type => Packet_PacketType.Scripted;

        public void SetScriptEventByName(string name, string script) { scriptEvents[name] = script; }

        public string GetScriptEventByName(string name)
        {
            string script;
            return scriptEvents.TryGetValue(name, out script) ? script : null;
        }

        public object Resolve() { return exchangeData; }

        public void WriteXml(XmlElement parent)
        {
            XmlElement element = parent.OwnerDocument.CreateElement("Scripted");
            foreach (KeyValuePair<string, string> scriptEvent in scriptEvents)
            {
                XmlElement eventElement = parent.OwnerDocument.CreateElement("ScriptEvent");
                eventElement.SetAttribute("name", scriptEvent.Key);
                eventElement.InnerText = scriptEvent.Value;
                element.AppendChild(eventElement);
            }
            exchangeData?.WriteXml(element);
            parent.AppendChild(element);
        }
    }

    public interface IExchangeStorage
    {
        uint count { get; }
        uint Count { get; }
        object get_Items(uint index);
        object GetExchangeData(uint index);
        void AddItem(IExchangeData item);
        void SetScriptEventByName(string name, string script);
        string GetScriptEventByName(string name);
        object AsXmlNode { get; }
        object ExportToXML();
    }

    public interface CoExchangeStorage : CarAPILib.IExchangeStorage { }

    /// <summary>The exchanges of one sequence, in the order they were added.</summary>
    public class CoExchangeStorageClass : CoExchangeStorage
    {
        private readonly List<IExchangeData> items = new List<IExchangeData>();
        private readonly CoScriptableExchangeDataClass scriptEvents = new CoScriptableExchangeDataClass();

        public uint count => (uint)items.Count;
        public uint Count => count;
        public object get_Items(uint index) { return items[(int)index]; }
        public object GetExchangeData(uint index) { return items[(int)index]; }
        public void AddItem(IExchangeData item) { items.Add(item); }
        public void SetScriptEventByName(string name, string script) { scriptEvents.SetScriptEventByName(name, script); }
        public string GetScriptEventByName(string name) { return scriptEvents.GetScriptEventByName(name); }
        public object AsXmlNode => ExportToXML();

        /// <summary>A Storage element holding the storage's script events and one element per item.</summary>
        public object ExportToXML()
        {
            MSXML2.DOMDocumentClass document = new MSXML2.DOMDocumentClass();
            XmlElement root = document.Document.CreateElement("Storage");
            document.Document.AppendChild(root);
            scriptEvents.WriteXml(root);
            foreach (IExchangeData item in items)
                item.WriteXml(root);
            return document.documentElement;
        }
    }
}
