using System;
using System.Reflection;

[assembly: AssemblyVersion("4.2.0.0")]

[assembly: AssemblyCompany(NVersionInfo.Company)]
[assembly: AssemblyProduct(NComponentInfo.Name)]

static class NAssemblyInfo
{
    public const string TitleBase = "Briradex Accelerator Restore";
    public const string Variant = null;

    public const string VersionBuildRevision = "0.0";
    public const string CopyrightYears = "2010-2012";
}

static class NComponentInfo
{
    public const string Company = NVersionInfo.Company;
    public const string Name = "Briradex Cluster";
    public const string Version = "4.2";
}

static class NVersionInfo
{
    public const string Company = "Briradex";

    public const string DotNetVersion = "4.2";
}
