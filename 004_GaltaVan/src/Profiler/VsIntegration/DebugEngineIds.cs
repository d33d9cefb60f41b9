/*
 * Gathers fixed GUIDs for debug engines and languages in one static class, each reachable by a
 * descriptive name.
 */
using System;

namespace GaltaVan.Profiler.VsIntegration
{
	internal static class DebugEngineIds
	{
		/// <summary>
		/// A Guid cannot be a compile-time constant, so each identifier is a static readonly field
		/// built once when the class is first used. Braces around a string do not change the parsed
		/// value.
		/// </summary>
		internal static readonly Guid ComPlusDbgEngine = new Guid("{449EC4CC-30D2-4032-9256-EE18EB41B62B}");
		internal static readonly Guid ComPlusDbgEngineWrapper = new Guid("{0623A076-76B1-42DB-8423-AF3CD3309504}");
		internal static readonly Guid CSharp = new Guid("694DD9B6-B865-4C5B-AD85-86356E9C88DC");
		internal static readonly Guid CSharpDebugLanguage = new Guid("3F5162F8-07C6-11D3-9053-00C04FA302A1");
		internal static readonly Guid FSharp = new Guid("AB4F38C9-B6E6-43BA-BE3B-58080B2CCCE3");
		internal static readonly Guid SilverlightDbgEngine = new Guid("{032F4B8C-7045-4B24-ACCF-D08C9DA108FE}");
		internal static readonly Guid SilverlightDbgEngineWrapper = new Guid("{FADAE9B7-3CD3-4E46-B61D-7EC7D665ED00}");
		internal static readonly Guid NetCoreDbgEngine = new Guid("{2E36F1D4-B23C-435D-AB41-18E608940038}");
	}
}
