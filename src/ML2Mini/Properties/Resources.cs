namespace ML2Mini.Properties
{
    /// <summary>
    /// The hidden protocol descriptions each ECU helper hands to the adapter. Their content is not
    /// part of this source, so each member returns its key, "#" + its name.
    /// </summary>
    internal static class Resources
    {
        internal static string prob33424 => "#" + nameof(prob33424);

        internal static string VglWLIQTO() { return "#" + nameof(VglWLIQTO); }

        internal static string wJ0KuHKtn() { return "#" + nameof(wJ0KuHKtn); }

        internal static string QkeEHDGhA() { return "#" + nameof(QkeEHDGhA); }

        internal static string KSIgr0F11() { return "#" + nameof(KSIgr0F11); }

        internal static string GetProtocolData() { return "#" + nameof(GetProtocolData); }

        internal static string jHRwaHHlu() { return "#" + nameof(jHRwaHHlu); }

        internal static string kQdeekXgK() { return "#" + nameof(kQdeekXgK); }

        internal static string DeeRxUY9v() { return "#" + nameof(DeeRxUY9v); }

        internal static string hrA5vm8R1() { return "#" + nameof(hrA5vm8R1); }

        internal static string OXFBnhaYt() { return "#" + nameof(OXFBnhaYt); }

        internal static string GetProtocolTemplate() { return "#" + nameof(GetProtocolTemplate); }
    }
}
