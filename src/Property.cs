/*
 * Stores named values and their descriptions in two dictionaries that Json.NET serializes through
 * the JsonProperty-marked private fields. A third, non-serialized dictionary holds reference
 * values. When a stored value is a brace-wrapped string that is also a key there, GetProperty
 * returns the reference value instead. That table starts empty after construction or
 * deserialization and is filled only through AddReferenceValue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Norvilin.Robobase
{
    [Serializable]
    public class Property : IProperty
    {
        [JsonProperty]
        private Dictionary<string, object> _properties;
        
        [JsonProperty]
        private Dictionary<string, string> _descriptions;
        
        [NonSerialized]
        private Dictionary<string, object> _referenceProperties;

        /// <summary>
        /// Wraps the live dictionary, so later changes show through; placeholder strings come back
        /// unresolved.
        /// </summary>
        public ReadOnlyDictionary<string, object> SerializeProperties =>
            new ReadOnlyDictionary<string, object>(_properties);

        public Property()
        {
            _properties = new Dictionary<string, object>();
            _descriptions = new Dictionary<string, string>();
            _referenceProperties = new Dictionary<string, object>();
        }

        [OnDeserialized]
        void OnDeserializedInit(StreamingContext context)
        {
            // A deserializer that skips the constructor would leave this field null, making
            // GetProperty, AddReferenceValue and ClearReferenceProperty throw.
            _referenceProperties = new Dictionary<string, object>();
        }

        public void ClearReferenceProperty()
        {
            _referenceProperties.Clear();
        }

        public void AddReferenceValue(string key, object value)
        {
            _referenceProperties[key] = value;
        }

        public void SetProperty(string key, object value)
        {
            // Overwrites an existing key and adds a new one otherwise; a null key throws from the
            // dictionary.
            if (_properties.TryGetValue(key, out _))
            {
                _properties[key] = value;
                return;
            }

            _properties.Add(key, value);
        }

        /// <summary>
        /// 获取属性
        /// </summary>
        /// <param name="key">属性名称</param>
        /// <returns>返回null表示属性不存在,请判空</returns>
        public object GetProperty(string key)
        {
            if (_properties.ContainsKey(key) == false)
            {
                return null;
            }

            // After SetProperty("speed", "{max}") and AddReferenceValue("{max}", 3.5),
            // GetProperty("speed") returns 3.5; without the reference entry it returns the string
            // "{max}".
            if (_properties[key] is string proName && string.IsNullOrEmpty(proName) == false &&
                proName.StartsWith("{") && proName.EndsWith("}") && _referenceProperties.ContainsKey(proName))
            {
                return _referenceProperties[proName];
            }

            return _properties[key];
        }

        /// <summary>
        /// 判断属性是否已存在
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        public bool IsPropertyExist(string propertyName)
        {
            return _properties.ContainsKey(propertyName);
        }


        /// <summary>
        /// 移除属性
        /// </summary>
        public bool RemoveProperty(string propertyName)
        {
            // Any description stored under the name is left in place.
            return _properties.Remove(propertyName);
        }

        /// <summary>
        /// 重命名属性
        /// </summary>
        /// <param name="oldName">旧属性名称</param>
        /// <param name="newName">新属性名称</param>
        public bool RenameProperty(string oldName, string newName)
        {
            // Fails without change when newName already exists or oldName is missing; any
            // description stays under oldName.
            if (!_properties.ContainsKey(newName) && _properties.TryGetValue(oldName, out var pro))
            {
                _properties.Remove(oldName);
                _properties.Add(newName, pro);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 列出所有属性
        /// </summary>
        public List<string> GetPropertyNames()
        {
            // Returns a copy, so callers may change properties while iterating it.
            return new List<string>(_properties.Keys);
        }

        /// <summary>
        /// 获取指定属性对应的描述
        /// </summary>
        public string GetPropertyDescription(string propertyName)
        {
            if (_descriptions.ContainsKey(propertyName) == false)
            {
                return null;
            }

            return _descriptions[propertyName];
        }

        public void AddPropertyDescription(string propertyName,string description)
        {
            if (_descriptions.TryGetValue(propertyName, out _))
            {
                _descriptions[propertyName] = description;
                return;
            }

            _descriptions.Add(propertyName, description);
        }
    }
}
