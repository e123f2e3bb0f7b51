// Stand-in for ECUConfiguratorLib, the description of the active protocol: its parameter groups,
// their units and response parameters, and its script. A plain stand-in: the groups are read
// from a description written as XML (<Group name><Unit><Parameter abbreviation/></Unit></Group>);
// any other description names no group. No value ever arrives from an ECU here.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ECUConfiguratorLib
{
    public delegate void _IResponseParameterEvents_OnChangeValueEventHandler(int tag, object value, double progress);

    public interface _IResponseParameterEvents_Event
    {
        event _IResponseParameterEvents_OnChangeValueEventHandler OnChangeValue;
    }

    public interface IResponseParameter
    {
        int tag { get; set; }
        string Abbreviation { get; }
        bool Listened { get; }
        void AddListener(object listener);
        void RemoveListener(object listener);
    }

    public interface CoResponseParameter : IResponseParameter, _IResponseParameterEvents_Event
    {
        string Text { get; set; }
        bool Visible { get; set; }
        object Tag { get; set; }
    }

    public class CoResponseParameterClass : CoResponseParameter
    {
        private readonly List<object> listeners = new List<object>();

        public CoResponseParameterClass(string abbreviation) { Abbreviation = abbreviation; }

        public event _IResponseParameterEvents_OnChangeValueEventHandler OnChangeValue;

        public int tag { get; set; }
        public string Abbreviation { get; }
        public string Text { get; set; }
        public bool Visible { get; set; }
        public object Tag { get; set; }
        public bool Listened => listeners.Count > 0;
        public void AddListener(object listener) { listeners.Add(listener); }
        public void RemoveListener(object listener) { listeners.Remove(listener); }

        /// <summary>Hands a received value to the subscribers, tagged with this parameter's tag.</summary>
        public void ChangeValue(object value, double progress) { OnChangeValue?.Invoke(tag, value, progress); }
    }

    public interface IExchangeUnit
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IExchangeUnitsList
    {
        uint count { get; }
        object get_Items(uint index);
    }

    public interface IExchangeGroup
    {
        string Name { get; }
        IExchangeUnitsList UnitsList { get; }
    }

    public interface IExchangeGroupsList
    {
        IExchangeGroup GetGroupByName(string name);
    }

    public interface IParameters
    {
        IExchangeGroupsList GroupsList { get; }
    }

    public interface IScript
    {
        object ScriptHost { get; }
    }

    public interface IProtocol
    {
        IParameters Parameters { get; }
        IScript Script { get; }
    }

    public class CoExchangeUnitClass : IExchangeUnit
    {
        public readonly List<CoResponseParameterClass> Parameters = new List<CoResponseParameterClass>();
        public uint count => (uint)Parameters.Count;
        public object get_Items(uint index) { return Parameters[(int)index]; }
    }

    public class CoExchangeGroupClass : IExchangeGroup, IExchangeUnitsList
    {
        public readonly List<CoExchangeUnitClass> Units = new List<CoExchangeUnitClass>();
        public CoExchangeGroupClass(string name) { Name = name; }
        public string Name { get; }
        public IExchangeUnitsList UnitsList => this;
        public uint count => (uint)Units.Count;
        public object get_Items(uint index) { return Units[(int)index]; }
    }

    public class CoProtocolClass : IProtocol, IParameters, IExchangeGroupsList, IScript
    {
        public readonly List<CoExchangeGroupClass> Groups = new List<CoExchangeGroupClass>();

        public CoProtocolClass(string description)
        {
            XDocument document;
            try { document = XDocument.Parse(description); }
            catch (System.Xml.XmlException) { return; }
            foreach (XElement group in document.Descendants("Group"))
            {
                CoExchangeGroupClass exchangeGroup = new CoExchangeGroupClass((string)group.Attribute("name"));
                foreach (XElement unit in group.Elements("Unit"))
                {
                    CoExchangeUnitClass exchangeUnit = new CoExchangeUnitClass();
                    exchangeUnit.Parameters.AddRange(unit.Elements("Parameter").Select(p => new CoResponseParameterClass((string)p.Attribute("abbreviation"))));
                    exchangeGroup.Units.Add(exchangeUnit);
                }
                Groups.Add(exchangeGroup);
            }
        }

        public IParameters Parameters => this;
        public IScript Script => this;
        public IExchangeGroupsList GroupsList => this;
        /// <summary>No script engine runs here.</summary>
        public object ScriptHost => null;
        public IExchangeGroup GetGroupByName(string name) { return Groups.FirstOrDefault(g => g.Name == name); }
    }
}
