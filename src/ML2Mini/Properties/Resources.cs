namespace ML2Mini.Properties
{
    /// <summary>
    /// The hidden protocol descriptions each ECU helper hands to the adapter. Their content is not
    /// part of this source, so each member returns its key, "#" + its name.
    /// </summary>
    internal static class Resources
    {
        internal static string ME17_9_7Protocol => "#" + nameof(ME17_9_7Protocol);

        internal static string ME17_9_7RepairProtocol() { return "#" + nameof(ME17_9_7RepairProtocol); }

        internal static string M7_9_8Protocol() { return "#" + nameof(M7_9_8Protocol); }

        internal static string M7_9_7Protocol() { return "#" + nameof(M7_9_7Protocol); }

        internal static string ME17_9_71Protocol() { return "#" + nameof(ME17_9_71Protocol); }

        internal static string GetProtocolData() { return "#" + nameof(GetProtocolData); }

        internal static string M74Protocol() { return "#" + nameof(M74Protocol); }

        internal static string M74CanProtocol() { return "#" + nameof(M74CanProtocol); }

        internal static string M74RepairProtocol() { return "#" + nameof(M74RepairProtocol); }

        internal static string M74OrCanProtocol() { return "#" + nameof(M74OrCanProtocol); }

        internal static string DelphiProtocol() { return "#" + nameof(DelphiProtocol); }

        internal static string GetProtocolTemplate() { return "#" + nameof(GetProtocolTemplate); }
    }
}
