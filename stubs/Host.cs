// Stand-in for the host program's plug-in API (PaintDotNet): what the host tells a plug-in and
// what a plug-in tells the host about itself, written from what the plug-ins call.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PaintDotNet
{
    /// <summary>The host's UI scale: 1.0 (100%) unless the host sets another.</summary>
    public sealed class UIScaleFactor
    {
        public UIScaleFactor(double scale) { Scale = scale; }

        public static UIScaleFactor Current { get; set; } = new UIScaleFactor(1.0);

        public double Scale { get; }
    }

    public static class SubmenuNames
    {
        public const string Render = "Render";
        public const string Photo = "Photo";
    }

    /// <summary>The about information of a plug-in.</summary>
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    /// <summary>Names the IPluginSupportInfo type that holds a plug-in's about information.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type pluginSupportInfoProvider) { PluginSupportInfoProvider = pluginSupportInfoProvider; }

        public Type PluginSupportInfoProvider { get; }
        public string DisplayName { get; set; }
        public string Copyright { get; set; }
    }

    public sealed class ImageResource
    {
        private ImageResource(Image image) { Image = image; }

        public Image Image { get; }

        public static ImageResource FromImage(Image image) => new ImageResource(image);

        public override string ToString() => $"image {Image.Width}x{Image.Height}";
    }

    public struct Pair<T, U>
    {
        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; }
        public U Second { get; }

        public override string ToString() => $"{First}, {Second}";
    }

    public static class Pair
    {
        public static Pair<T, U> Create<T, U>(T first, U second) => new Pair<T, U>(first, second);
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider) => (T)serviceProvider.GetService(typeof(T));
    }
}

namespace PaintDotNet.AppModel
{
    /// <summary>The host's shell: opens a web address.</summary>
    public interface IShellService
    {
        void LaunchUrl(IWin32Window owner, string url);
    }
}
