namespace ObteVan.Connect.BuildInfo
{
    /// <summary>
    /// Constants compiled into this assembly; internal, so other assemblies cannot read them.
    /// </summary>
    internal static class VersionInfo
    {
        internal const string VERSION = "2026.2.1.8224";
        internal const string PRODUCT_NAME = "Northwind AP Essentials Connect";
        internal const string COMPANY_NAME = "Northwind Systems";
        internal const string COPYRIGHT = "(C) 2013 Northwind Systems. All rights reserved.";
    }
}
