/*
 * Supplies the plugin-support details named by the effect's PluginSupportInfo attribute, reading
 * each text value from an assembly attribute and the version from the assembly name.
 */
using PaintDotNet;
using System;
using System.Reflection;

namespace ColorBalanceEffect
{
	public class PluginSupportInfo
		: IPluginSupportInfo
	{
		public string Author => GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
		public string Copyright => GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
		public string DisplayName => GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
		public Version Version => GetType().Assembly.GetName().Version;
		public Uri WebsiteUri => new Uri("https://ElvoZa.com/pdn");
	}
}
