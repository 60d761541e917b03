// Stand-in for the host program's plug-in API (PaintDotNet.Effects): the effect lifecycle and
// what the host hands an effect, written from what the plug-ins call.
using System;
using System.Drawing;
using System.Linq;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        None = 0,
        Configurable = 1,
        SupportsForegroundBackground = 2,
    }

    public sealed class EffectOptions
    {
        public EffectFlags Flags { get; set; }
    }

    /// <summary>The menu an effect is listed in.</summary>
    public enum EffectCategory
    {
        Effect,
        Adjustment,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EffectCategoryAttribute : Attribute
    {
        public EffectCategoryAttribute(EffectCategory category) { Category = category; }

        public EffectCategory Category { get; }
    }

    /// <summary>What the host tells an effect: the colours, the picture and the selection.</summary>
    public sealed class EffectEnvironmentParameters
    {
        private readonly PdnRegion selection;

        public EffectEnvironmentParameters(ColorBgra primaryColor, ColorBgra secondaryColor, Surface sourceSurface, PdnRegion selection)
        {
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
            SourceSurface = sourceSurface;
            this.selection = selection;
        }

        /// <summary>Black and white, with no picture: what an effect has until the host sets it.</summary>
        public static EffectEnvironmentParameters DefaultParameters =>
            new EffectEnvironmentParameters(ColorBgra.Black, ColorBgra.White, null, null);

        public ColorBgra PrimaryColor { get; }
        public ColorBgra SecondaryColor { get; }
        public Surface SourceSurface { get; }

        public Rectangle SelectionBounds =>
            selection.GetRegionScansInt().Aggregate(Rectangle.Empty, (all, r) => all.IsEmpty ? r : Rectangle.Union(all, r));

        public PdnRegion GetSelectionAsPdnRegion() => selection;
    }

    /// <summary>
    /// An effect: the host sets its environment, calls SetRenderInfo once with the settings and
    /// surfaces, then Render over the selection's rectangles.
    /// </summary>
    public abstract class Effect : IDisposable
    {
        protected Effect(string name, Image image, string subMenuName, EffectOptions options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            Options = options;
        }

        public string Name { get; }
        public Image Image { get; }
        public string SubMenuName { get; }
        public EffectOptions Options { get; }
        public EffectEnvironmentParameters EnvironmentParameters { get; set; } = EffectEnvironmentParameters.DefaultParameters;
        public IServiceProvider Services { get; set; }
        public bool IsCancelRequested { get; set; }
        public RenderArgs SrcArgs { get; private set; }
        public RenderArgs DstArgs { get; private set; }

        public void SetRenderInfo(PropertyBasedEffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            OnSetRenderInfo(parameters, dstArgs, srcArgs);
        }

        protected abstract void OnSetRenderInfo(PropertyBasedEffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs);

        /// <summary>Renders rois[startIndex] to rois[startIndex + length - 1] into DstArgs.</summary>
        public void Render(Rectangle[] rois, int startIndex, int length) => OnRender(rois, startIndex, length);

        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);

        public void Dispose()
        {
            OnDispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnDispose(bool disposing)
        {
        }
    }

    /// <summary>An effect whose settings are a property collection, shown in a dialog built from it.</summary>
    public abstract class PropertyBasedEffect : Effect
    {
        protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectOptions options)
            : base(name, image, subMenuName, options)
        {
        }

        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();

        protected abstract PropertyCollection OnCreatePropertyCollection();

        public static ControlInfo CreateDefaultConfigUI(PropertyCollection props) => new ControlInfo(props);

        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props) => CreateDefaultConfigUI(props);

        /// <summary>Sets the settings window's title and help: WindowTitle, WindowHelpContentType, WindowHelpContent.</summary>
        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
        }
    }

    /// <summary>The settings an effect renders with.</summary>
    public sealed class PropertyBasedEffectConfigToken
    {
        private readonly PropertyCollection properties;

        public PropertyBasedEffectConfigToken(PropertyCollection props) { properties = props; }

        public Property GetProperty(object propertyName) => properties[propertyName];

        public T GetProperty<T>(object propertyName) where T : Property => (T)properties[propertyName];

        public void SetPropertyValue(object propertyName, object newValue)
        {
            properties[propertyName].Value = newValue;
        }
    }
}
