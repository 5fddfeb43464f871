/*
 * Converts objects to JSON and back with JavaScriptSerializer. Failures go to the debug log, and
 * the methods return an empty string or null instead of throwing. Serialization registers
 * NullPropertiesConverter, which drops null-valued properties of the types it covers;
 * deserialization uses a plain serializer.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace IXVEVO.SupportAssistant.Engine.Utils
{
    /// <summary>
    /// utility for serialize and deserialize
    /// </summary>
    public static class SerializeUtil
    {
        /// <summary>
        /// serialize from object to string
        /// </summary>
        public static string Serialize<T>(T t)
        {
            try
            {
                // A null input returns the empty string, the same value a failed serialization
                // returns, so callers cannot tell the two apart.
                if (t == null)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input object is null in Serialize");
                    }
                    return string.Empty;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A new serializer and converter are built on each call. The converter applies
                // only to the types in its SupportedTypes, and other types go through the default
                // path, which writes nulls.
                serializer.RegisterConverters(new JavaScriptConverter[] { new NullPropertiesConverter() });
                return serializer.Serialize(t);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Serialize: " + ex.Message);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// deserialize from string to object
        /// </summary>
        public static T Deserialize<T>(string input) where T : class
        {
            try
            {
                // Null input and empty input both return null, and malformed JSON also returns
                // null through the catch.
                if (string.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Input string is empty in Deserialize");
                    }
                    return null;
                }

                // The converter is not registered here, because its Deserialize throws
                // NotSupportedException.
                var ser = new JavaScriptSerializer();
                return ser.Deserialize<T>(input);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Deserialize: " + ex.Message);
                }
                return null;
            }
        }
    }

    /// <summary>
    /// not outputting the null properties, required by state devices
    /// </summary>
    class NullPropertiesConverter : JavaScriptConverter
    {
        public override object Deserialize(IDictionary<string, object> dictionary, Type type,
                                   JavaScriptSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a name-to-value dictionary of public properties, skipping any that are null or
        /// marked ScriptIgnore. The serializer then writes each value, so nested objects of
        /// supported types also pass through here. For example, an object whose two properties hold
        /// "a" and null yields only the first key.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Dictionary<string, object> jsonDict = new Dictionary<string, object>();
            foreach (PropertyInfo item in obj.GetType().GetProperties())
            {
                bool hasIgnoreAttribute = item.IsDefined(typeof(ScriptIgnoreAttribute), true);
                object propertyValue = item.GetValue(obj, BindingFlags.Public, null, null, null);
                if (propertyValue != null && !hasIgnoreAttribute)
                {
                    jsonDict.Add(item.Name, propertyValue);
                }
            }
            return jsonDict;
        }

        public override IEnumerable<Type> SupportedTypes
        {
            // Returns every type declared in the converter's own assembly, so an object of any of
            // those types is written through Serialize above.
            get { return GetType().Assembly.GetTypes(); }
        }
    }
}
