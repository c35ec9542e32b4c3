/*
 * Holds one object in a Data dependency property on a Freezable, so XAML bindings can set it and
 * read it back through the proxy.
 */
using Microsoft.Win32;
using System.Windows;

namespace RentaVik.CommonWpf.Views
{
#pragma warning disable
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Freezable calls this factory when it makes copies, so returning a new BindingProxy keeps
        /// clones of the same type.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }
#pragma warning restore
}
