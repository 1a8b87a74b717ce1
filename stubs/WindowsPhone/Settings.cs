// Stand-in for the phone's runtime: IsolatedStorageSettings, kept in the app's isolated store
// (.NET's IsolatedStorageFile). Each value keeps its type, so a choice survives a restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Devices;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings current;
        static Application owner;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The settings of the running app, read from the store when the app starts.</summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (FileName)
                {
                    if (current == null || owner != Application.Current)
                    {
                        current = new IsolatedStorageSettings();
                        owner = Application.Current;
                        current.Load();
                    }
                    return current;
                }
            }
        }

        public object this[string key]
        {
            get => values[key];
            set => values[key] = value;
        }

        public bool Contains(string key) => values.ContainsKey(key);
        public void Add(string key, object value) => values.Add(key, value);

        public void Save()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.CreateFile(FileName)))
            {
                foreach (var pair in values)
                {
                    string text = pair.Value is Size size ? size.ToString()
                        : pair.Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
                        : Uri.EscapeDataString(pair.Value.ToString());
                    writer.WriteLine(pair.Key + "\t" + pair.Value.GetType().Name + "\t" + text);
                }
            }
        }

        void Load()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return;
                using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var p = line.Split('\t');
                        // Only these type names are restored as their own types. Any other value
                        // was written with ToString and comes back as a string, whereas the
                        // phone's settings serialize each object and restore its own type.
                        values[p[0]] = p[1] switch
                        {
                            "Byte" => byte.Parse(p[2], CultureInfo.InvariantCulture),
                            "Int32" => int.Parse(p[2], CultureInfo.InvariantCulture),
                            "Double" => double.Parse(p[2], CultureInfo.InvariantCulture),
                            "Boolean" => bool.Parse(Uri.UnescapeDataString(p[2])),
                            "Size" => Size.Parse(p[2]),
                            "FlashMode" => Enum.Parse<FlashMode>(p[2]),
                            _ => (object)Uri.UnescapeDataString(p[2]),
                        };
                    }
                }
            }
        }
    }
}
