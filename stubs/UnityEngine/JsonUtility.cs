// Stand-in for the Unity engine's JsonUtility, handed on to System.Text.Json: FromJsonOverwrite sets
// the public fields whose keys the JSON holds and leaves the others as they are.
using System;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("JSON parse error: the root is not an object.");
            Type type = objectToOverwrite.GetType();
            // Every value is read before any is set, so a bad value leaves the object untouched.
            var values = new System.Collections.Generic.List<(FieldInfo, object)>();
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                FieldInfo field = type.GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
                if (field != null)
                    values.Add((field, property.Value.Deserialize(field.FieldType)));
            }
            foreach ((FieldInfo field, object value) in values)
                field.SetValue(objectToOverwrite, value);
        }
    }
}
