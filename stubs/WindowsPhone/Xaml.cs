// Stand-in for the phone's runtime: the XAML reader behind Application.LoadComponent. It creates the
// elements, sets attributes, resolves {StaticResource} from the theme, wires event attributes to the
// component's methods and registers x:Name for FindName. Attached properties are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    internal static class Xaml
    {
        public static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] presentation = { "System.Windows", "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media" };

        /// <summary>The XAML file embedded in the assembly under its file name.</summary>
        public static XElement Read(Assembly assembly, string file)
        {
            using (var stream = assembly.GetManifestResourceStream(file))
            {
                if (stream == null) throw new InvalidOperationException("no XAML resource " + file);
                return XDocument.Load(stream).Root;
            }
        }

        public static void Load(object component, XElement root)
        {
            var names = new Dictionary<string, object>();
            Fill(component, root, component, names);
            if (component is FrameworkElement element) element.names = names;
        }

        static object Create(XElement element, object component, Dictionary<string, object> names)
        {
            string ns = element.Name.NamespaceName;
            var candidates = ns.StartsWith("clr-namespace:")
                ? new[] { ns.Substring(14).Split(';')[0] }
                : presentation;
            var type = candidates
                .SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n + "." + element.Name.LocalName)))
                .FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("unknown XAML element " + element.Name);
            var obj = Activator.CreateInstance(type);
            Fill(obj, element, component, names);
            return obj;
        }

        static void Fill(object obj, XElement element, object component, Dictionary<string, object> names)
        {
            var type = obj.GetType();
            foreach (var attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration || name.Contains('.')) continue;
                if (attribute.Name.Namespace == X)
                {
                    if (name == "Name")
                    {
                        names[attribute.Value] = obj;
                        if (obj is FrameworkElement fe) fe.Name = attribute.Value;
                    }
                    continue;
                }
                var ev = type.GetEvent(name);
                if (ev != null)
                {
                    var handler = component.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, component, handler));
                    continue;
                }
                var property = type.GetProperty(name) ?? throw new InvalidOperationException(type.Name + " has no property " + name);
                property.SetValue(obj, Convert(attribute.Value, property.PropertyType));
            }

            foreach (var child in element.Elements())
            {
                string local = child.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(obj, Create(child, component, names));
                    continue;
                }
                // A property element: items go into a collection property, a single value is set.
                var property = type.GetProperty(local.Substring(dot + 1));
                foreach (var item in child.Elements())
                {
                    var value = Create(item, component, names);
                    if (property.GetValue(obj) is IList list) list.Add(value);
                    else property.SetValue(obj, value);
                }
            }
        }

        static void AddContent(object parent, object child)
        {
            switch (parent)
            {
                case Panel panel: panel.Children.Add((UIElement)child); break;
                case ApplicationBar bar: bar.Buttons.Add(child); break;
                case ContentControl control: control.Content = child; break;
                case UserControl control: control.Content = (UIElement)child; break;
                default: throw new InvalidOperationException(parent.GetType().Name + " takes no content");
            }
        }

        static object Convert(string text, Type type)
        {
            // Only the application's Resources are searched, not the resources of enclosing
            // elements as in Silverlight. A missing key throws the dictionary's
            // KeyNotFoundException.
            if (text.StartsWith("{StaticResource "))
                return Application.Current.Resources[text.Substring(16).TrimEnd('}').Trim()];
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
            // A brush is resolved only from a named Colors property. Silverlight also accepts hex
            // forms such as #FF000000, which fail here.
            if (type == typeof(Brush))
                return new SolidColorBrush((Color)typeof(Colors).GetProperty(text).GetValue(null));
            if (type == typeof(Thickness))
            {
                var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // Only one or four numbers are handled here. Silverlight's converter also accepts
                // two (left-right and top-bottom) and spaces as separators.
                return v.Length == 1 ? new Thickness(v[0]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            if (type == typeof(GridLength))
            {
                if (text == "Auto") return new GridLength(1, GridUnitType.Auto);
                if (text.EndsWith("*")) return new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
                return new GridLength(double.Parse(text, CultureInfo.InvariantCulture), GridUnitType.Pixel);
            }
            throw new NotSupportedException("no XAML conversion to " + type.Name);
        }
    }
}
