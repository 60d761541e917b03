// Stand-in for the host program's plug-in API (PaintDotNet.IndirectUI): the description of an
// effect's settings dialog, kept as the plug-in sets it, written from what the plug-ins call.
using System.Collections.Generic;
using System.Linq;
using PaintDotNet.PropertySystem;

namespace PaintDotNet.IndirectUI
{
    public enum PropertyControlType
    {
        Slider,
        CheckBox,
        TextBox,
        DropDown,
        PanAndSlider,
        IncrementButton,
        ColorWheel,
        FileChooser,
    }

    /// <summary>What the ? button of the settings window shows.</summary>
    public enum WindowHelpContentType
    {
        None,
        PlainText,
        CustomViaCallback,
    }

    /// <summary>Names of the values a control or the settings window can be given.</summary>
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        SliderColors,
        SliderLargeChange,
        SliderSmallChange,
        UpDownIncrement,
        DecimalPlaces,
        ButtonText,
        ShowHexColorName,
        SuggestedColors,
        ShowResetButton,
        FileTypes,
        AllowAllFiles,
        SliderLargeChangeX,
        SliderSmallChangeX,
        UpDownIncrementX,
        SliderLargeChangeY,
        SliderSmallChangeY,
        UpDownIncrementY,
        StaticImageUnderlay,
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent,
    }

    /// <summary>The control of one property: its type, its values, and the names of its options.</summary>
    public sealed class PropertyControlInfo
    {
        internal PropertyControlInfo(Property property)
        {
            Property = property;
            ControlType = property is BooleanProperty ? PropertyControlType.CheckBox
                : property is StringProperty ? PropertyControlType.TextBox
                : property is StaticListChoiceProperty ? PropertyControlType.DropDown
                : property is DoubleVectorProperty ? PropertyControlType.PanAndSlider
                : PropertyControlType.Slider;
            ControlValues[ControlInfoPropertyNames.DisplayName] = property.Name;
            ControlValues[ControlInfoPropertyNames.Description] = string.Empty;
        }

        public Property Property { get; }
        public PropertyControlType ControlType { get; internal set; }
        public Dictionary<ControlInfoPropertyNames, object> ControlValues { get; } = new Dictionary<ControlInfoPropertyNames, object>();
        public Dictionary<object, string> ValueDisplayNames { get; } = new Dictionary<object, string>();

        public void SetValueDisplayName(object value, string displayName)
        {
            ValueDisplayNames[value] = displayName;
        }
    }

    /// <summary>The settings dialog: one control for each property, in the properties' order.</summary>
    public sealed class ControlInfo
    {
        public ControlInfo(PropertyCollection props)
        {
            Controls = props.Select(p => new PropertyControlInfo(p)).ToList();
        }

        public IList<PropertyControlInfo> Controls { get; }

        public PropertyControlInfo FindControlForPropertyName(object propertyName) =>
            Controls.FirstOrDefault(c => c.Property.Name == propertyName.ToString())
            ?? throw new KeyNotFoundException($"no control for a property named {propertyName}");

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlPropertyName, object propertyValue)
        {
            FindControlForPropertyName(propertyName).ControlValues[controlPropertyName] = propertyValue;
        }

        public void SetPropertyControlType(object propertyName, PropertyControlType newControlType)
        {
            FindControlForPropertyName(propertyName).ControlType = newControlType;
        }
    }
}
