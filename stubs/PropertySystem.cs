// Stand-in for the host program's plug-in API (PaintDotNet.PropertySystem): an effect's settings,
// their defaults, ranges and read-only rules, written from what the plug-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    /// <summary>A named setting. Names come as enum values or strings and match by their text.</summary>
    public abstract class Property
    {
        private object value;

        protected Property(object name, object defaultValue)
        {
            Name = name.ToString();
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public string Name { get; }
        public object DefaultValue { get; }
        public bool ReadOnly { get; set; }

        public event EventHandler ValueChanged;

        public object Value
        {
            get { return value; }
            set
            {
                if (ReadOnly)
                {
                    throw new InvalidOperationException($"{Name} is read-only");
                }
                Validate(value);
                this.value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected virtual void Validate(object newValue)
        {
        }
    }

    public abstract class Property<T> : Property
    {
        protected Property(object name, T defaultValue) : base(name, defaultValue) { }

        public new T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }
    }

    /// <summary>A number that must stay within MinValue and MaxValue.</summary>
    public abstract class ScalarProperty<T> : Property<T> where T : IComparable<T>
    {
        protected ScalarProperty(object name, T defaultValue, T minValue, T maxValue) : base(name, defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        protected override void Validate(object newValue)
        {
            T number = (T)newValue;
            if (number.CompareTo(MinValue) < 0 || number.CompareTo(MaxValue) > 0)
            {
                throw new ArgumentOutOfRangeException(Name, newValue, $"{Name} must be within {MinValue} and {MaxValue}");
            }
        }
    }

    public sealed class Int32Property : ScalarProperty<int>
    {
        public Int32Property(object name, int defaultValue, int minValue, int maxValue) : base(name, defaultValue, minValue, maxValue) { }
    }

    public sealed class DoubleProperty : ScalarProperty<double>
    {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue) : base(name, defaultValue, minValue, maxValue) { }
    }

    public sealed class BooleanProperty : Property<bool>
    {
        public BooleanProperty(object name, bool defaultValue) : base(name, defaultValue) { }
    }

    public sealed class StringProperty : Property<string>
    {
        public StringProperty(object name, string defaultValue) : this(name, defaultValue, int.MaxValue) { }

        public StringProperty(object name, string defaultValue, int maxLength) : base(name, defaultValue) { MaxLength = maxLength; }

        public int MaxLength { get; }

        protected override void Validate(object newValue)
        {
            if (((string)newValue).Length > MaxLength)
            {
                throw new ArgumentOutOfRangeException(Name, $"{Name} is longer than {MaxLength} characters");
            }
        }
    }

    /// <summary>A point whose two coordinates each stay within the bounds.</summary>
    public sealed class DoubleVectorProperty : Property<Pair<double, double>>
    {
        public DoubleVectorProperty(object name, Pair<double, double> defaultValue, Pair<double, double> minValues, Pair<double, double> maxValues)
            : base(name, defaultValue)
        {
            MinValues = minValues;
            MaxValues = maxValues;
        }

        public Pair<double, double> MinValues { get; }
        public Pair<double, double> MaxValues { get; }

        protected override void Validate(object newValue)
        {
            Pair<double, double> point = (Pair<double, double>)newValue;
            if (point.First < MinValues.First || point.First > MaxValues.First || point.Second < MinValues.Second || point.Second > MaxValues.Second)
            {
                throw new ArgumentOutOfRangeException(Name, $"{Name} must be within ({MinValues}) and ({MaxValues})");
            }
        }
    }

    /// <summary>One value out of a fixed list of choices.</summary>
    public sealed class StaticListChoiceProperty : Property<object>
    {
        public StaticListChoiceProperty(object name, object[] valueChoices, int defaultChoiceIndex) : base(name, valueChoices[defaultChoiceIndex])
        {
            ValueChoices = valueChoices;
        }

        public object[] ValueChoices { get; }

        public static StaticListChoiceProperty CreateForEnum<TEnum>(object name, TEnum defaultValue, bool readOnly)
        {
            object[] choices = Enum.GetValues(typeof(TEnum)).Cast<object>().ToArray();
            return new StaticListChoiceProperty(name, choices, Array.IndexOf(choices, defaultValue)) { ReadOnly = readOnly };
        }
    }

    /// <summary>A rule over a collection's properties, applied again whenever a value changes.</summary>
    public abstract class PropertyCollectionRule
    {
        protected internal abstract void Apply(PropertyCollection props);
    }

    /// <summary>The target is read-only while the source is false (while it is true when inverse).</summary>
    public sealed class ReadOnlyBoundToBooleanRule : PropertyCollectionRule
    {
        private readonly string targetPropertyName;
        private readonly string sourcePropertyName;
        private readonly bool inverse;

        public ReadOnlyBoundToBooleanRule(object targetPropertyName, object sourcePropertyName, bool inverse)
        {
            this.targetPropertyName = targetPropertyName.ToString();
            this.sourcePropertyName = sourcePropertyName.ToString();
            this.inverse = inverse;
        }

        protected internal override void Apply(PropertyCollection props)
        {
            props[targetPropertyName].ReadOnly = (bool)props[sourcePropertyName].Value == inverse;
        }
    }

    public sealed class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;
        private readonly List<PropertyCollectionRule> rules;

        public PropertyCollection(IEnumerable<Property> props) : this(props, new PropertyCollectionRule[0]) { }

        public PropertyCollection(IEnumerable<Property> props, IEnumerable<PropertyCollectionRule> rules)
        {
            properties = props.ToList();
            this.rules = rules.ToList();
            foreach (Property property in properties)
            {
                property.ValueChanged += (sender, e) => ApplyRules();
            }
            ApplyRules();
        }

        public Property this[object propertyName] =>
            properties.FirstOrDefault(p => p.Name == propertyName.ToString())
            ?? throw new KeyNotFoundException($"no property named {propertyName}");

        private void ApplyRules()
        {
            foreach (PropertyCollectionRule rule in rules)
            {
                rule.Apply(this);
            }
        }

        public IEnumerator<Property> GetEnumerator() => properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
