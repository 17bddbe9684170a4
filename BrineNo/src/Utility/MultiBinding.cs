using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using IMultiValueConverter = BrineNo.Interfaces.IMultiValueConverter;

namespace BrineNo.Utility
{
    /// <summary>
    /// Combines several bindings into one value through an IMultiValueConverter. ProvideValue
    /// needs an IProvideValueTarget whose TargetObject is the BindableObject the result is set
    /// on: each input binding is attached to that object (so a binding without a Source reads
    /// the object's BindingContext), and the returned Binding re-converts whenever any input
    /// changes.
    /// </summary>
    [ContentProperty(nameof(Bindings))]
    public class MultiBinding : IMarkupExtension<Binding>
    {
        public IList<BindingBase> Bindings { get; } = new List<BindingBase>();

        public IMultiValueConverter Converter { get; set; }

        public Binding ProvideValue(IServiceProvider serviceProvider)
        {
            var valueTarget = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            var target = (BindableObject)valueTarget.TargetObject;
            var values = new MultiBindingValues(Bindings.Count);

            for (var i = 0; i < Bindings.Count; i++)
            {
                var index = i;
                var property = BindableProperty.Create("MultiBindingValue" + index, typeof(object), typeof(MultiBinding), null,
                    propertyChanged: (bindable, oldValue, newValue) => values.SetValue(index, newValue));
                target.SetBinding(property, Bindings[i]);
            }

            return new Binding(nameof(MultiBindingValues.Values), source: values, converter: new MultiValueConverterAdapter(Converter));
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }

        /// <summary>
        /// The current value of every input binding, in order; raises PropertyChanged when any of
        /// them changes.
        /// </summary>
        private sealed class MultiBindingValues : INotifyPropertyChanged
        {
            private readonly object[] values;

            public MultiBindingValues(int count)
            {
                values = new object[count];
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public object[] Values => values.ToArray();

            public void SetValue(int index, object value)
            {
                values[index] = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Values)));
            }
        }

        private sealed class MultiValueConverterAdapter : IValueConverter
        {
            private readonly IMultiValueConverter converter;

            public MultiValueConverterAdapter(IMultiValueConverter converter)
            {
                this.converter = converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return converter.Convert((object[])value, targetType, parameter, culture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
