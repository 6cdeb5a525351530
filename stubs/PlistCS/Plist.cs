// Stand-in for the PlistCS library (PlistCS.Plist), which no package registry serves.
// It has only the members that this library calls, and hands the parsing and writing of
// property lists to the NuGet package plist-cil 2.1.0 (Claunia.PropertyList).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace PlistCS
{
    public static class Plist
    {
        /// <summary>
        /// Reads a binary or XML property list file.
        /// </summary>
        public static object readPlist(string path)
        {
            return readPlist(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Reads a property list held in a string.
        /// </summary>
        public static object readPlistSource(string source)
        {
            return readPlist(Encoding.UTF8.GetBytes(source));
        }

        public static string writeXml(object value)
        {
            return ToPropertyListObject(value).ToXmlPropertyList();
        }

        public static void writeXml(object value, string path)
        {
            File.WriteAllText(path, writeXml(value));
        }

        private static object readPlist(byte[] data)
        {
            bool isBinary = data.Length >= 6 && Encoding.ASCII.GetString(data, 0, 6) == "bplist";
            return ToValue(isBinary ? BinaryPropertyListParser.Parse(data) : XmlPropertyListParser.Parse(data));
        }

        private static object ToValue(NSObject propertyListObject)
        {
            switch (propertyListObject)
            {
                case NSDictionary dictionary:
                    return dictionary.ToDictionary(pair => pair.Key, pair => ToValue(pair.Value));
                case NSArray array:
                    return array.Select(ToValue).ToList();
                case NSNumber number when number.isBoolean():
                    return number.ToBool();
                case NSNumber number when number.isInteger():
                    return number.ToLong();
                case NSNumber number:
                    return number.ToDouble();
                case NSString text:
                    return text.Content;
                case NSDate date:
                    // plist-cil gives dates in local time; the library compares them as UTC.
                    return date.Date.ToUniversalTime();
                case NSData data:
                    return data.Bytes;
                default:
                    throw new FormatException("Unsupported property list element: " + propertyListObject?.GetType().Name);
            }
        }

        private static NSObject ToPropertyListObject(object value)
        {
            switch (value)
            {
                case string text:
                    return new NSString(text);
                case bool boolean:
                    return new NSNumber(boolean);
                case double _:
                case float _:
                    return new NSNumber(Convert.ToDouble(value));
                case DateTime date:
                    return new NSDate(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date);
                case byte[] data:
                    return new NSData(data);
                case IDictionary dictionary:
                    var propertyListDictionary = new NSDictionary();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        propertyListDictionary.Add((string)entry.Key, ToPropertyListObject(entry.Value));
                    }
                    return propertyListDictionary;
                case IEnumerable list:
                    // Built item by item: NSObject.Wrap would turn a List<object> into a set.
                    var propertyListArray = new NSArray(0);
                    foreach (object item in list)
                    {
                        propertyListArray.Add(ToPropertyListObject(item));
                    }
                    return propertyListArray;
                case long _:
                case int _:
                case short _:
                case byte _:
                    return new NSNumber(Convert.ToInt64(value));
                default:
                    throw new ArgumentException("Cannot write a " + value?.GetType().Name + " to a property list.");
            }
        }
    }
}
