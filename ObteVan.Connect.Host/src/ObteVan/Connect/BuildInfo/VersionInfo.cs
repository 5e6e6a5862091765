namespace ObteVan.Connect.BuildInfo
{
  /// <summary>
  /// These are const values, so assemblies that reference them embed the values at compile time.
  /// </summary>
  internal static class VersionInfo
  {
    internal const string VERSION = "2026.2.1.8224";
    internal const string PRODUCT_NAME = "Fabrikam AP Essentials Connect";
    internal const string COMPANY_NAME = "Fabrikam Software";
    internal const string COPYRIGHT = "(C) 2013 Fabrikam Software. All rights reserved.";
  }
}
