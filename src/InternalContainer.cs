/*
 * Holds a list of components and a named property store, with optional text descriptions kept per
 * property name. Property and description methods go through one static lock shared by every
 * instance, so each call is atomic, but a sequence of calls is not. The public components list and
 * _property field are not guarded when used directly. GetPropertyNames returns a copy of the keys,
 * while SerializeProperties wraps the live dictionary. Clear empties values only; descriptions and
 * components stay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Norvilin.Robobase
{
    /// <summary>
    /// Static fields such as _lock are not part of the serialized state.
    /// </summary>
    [Serializable]
    public class InternalContainer:IProperty
    {
        /// <summary>
        /// Static, so all containers share this lock.
        /// </summary>
        private static readonly object _lock = new object();
        public Dictionary<string, object> _property;
        /// <summary>
        /// Descriptions are kept apart from values. RemoveProperty, RenameProperty and Clear leave
        /// them untouched, so a description can outlive its value or stay under the old name after
        /// a rename.
        /// </summary>
        private Dictionary<string, string> _propertyDescriptions;//属性描述
        public List<BaseComponent> components;
        public InternalContainer()
        {
            components = new List<BaseComponent>();
            _property = new Dictionary<string, object>();
            _propertyDescriptions = new Dictionary<string, string>();
        }
        public void SetProperty(string key, object value)
        {
            lock(_lock) 
            {
                // Upsert: overwrites an existing key or adds a new one.
                if (_property.TryGetValue(key, out var val))
                {
                    _property[key] = value;
                }
                else
                {
                    _property.Add(key, value);
                }
            }
        }

        public object GetProperty(string key)
        {
            lock(_lock)
            {
                if (_property.TryGetValue(key, out var val))
                {
                    return val;
                }
                else
                {
                    // A missing key and a stored null both return null; IsPropertyExist
                    // distinguishes them.
                    return null;
                }
            }
        }

        public bool IsPropertyExist(string propertyName)
        {
            lock(_lock)
            {
                return _property.ContainsKey(propertyName);
            }
        }

        public bool RemoveProperty(string propertyName)
        {
            lock(_lock)
            {
                return _property.Remove(propertyName);
            }
        }

        public bool RenameProperty(string oldName, string newName)
        {
            lock(_lock)
            {
                // Renames only when oldName exists and newName is free. Renaming "a" to "b" while
                // "b" exists returns false and leaves both entries unchanged. Renaming "a" to "a"
                // also returns false, because newName is found.
                if (!_property.ContainsKey(newName) && _property.TryGetValue(oldName, out var value))
                {
                    _property.Remove(oldName);
                    _property.Add(newName, value);
                    return true;
                }
            }
            // Also reached when oldName does not exist.
            return false;
        }

        public List<string> GetPropertyNames()
        {
            lock(_lock)
            {
                // Returns a copy, so callers can iterate it after the lock is released.
                return new List<string>(_property.Keys);
            }
        }

        public string GetPropertyDescription(string propertyName)
        {
            lock (_lock)
            {
                if (_propertyDescriptions.TryGetValue(propertyName, out var o))
                {
                    return o;
                }

                return null;
            }
        }

        public void AddPropertyDescription(string propertyName, string description)
        {
            lock (_lock)
            {
                if (_propertyDescriptions.TryGetValue(propertyName, out var _))
                {
                    _propertyDescriptions[propertyName] = description;
                }
                else
                {
                    _propertyDescriptions.Add(propertyName, description);
                }
            }
        }

        /// <summary>
        /// 可持久化属性
        /// </summary>
        public ReadOnlyDictionary<string, object> SerializeProperties
        {
            // The view wraps the live dictionary without taking _lock, so later changes show
            // through it.
            get { return new ReadOnlyDictionary<string, object>(_property); }
        }

        public void ClearReferenceProperty()
        {
            throw new System.NotImplementedException();
        }

        public void AddReferenceValue(string key, object value)
        {
            throw new System.NotImplementedException();
        }

        public void Clear()
        {
            lock(_lock)
            {
                // Only values are cleared; _propertyDescriptions and components are kept.
                _property.Clear();
            }
        }
    }
}
