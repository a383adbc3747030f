/*
 * Identifies a port by component id, name and data type. The type is kept as an assembly-qualified
 * name so it can be serialized, and it is resolved lazily. Equals and GetHashCode compare the
 * resolved Type, not the name string.
 */
using System;

namespace Norvilin.Robobase.Component
{
    [Serializable]
    public class PortInfo : ICloneable
    {
        public string ComponentId;
        public string Name;
        public string DataTypeName;

        /// <summary>
        /// Not serialized; it is rebuilt from DataTypeName on the first GetDataType call after
        /// deserialization or cloning.
        /// </summary>
        [NonSerialized] private Type _typeCache;

        public void SetDataType(Type type)
        {
            _typeCache = type;
            DataTypeName = type.AssemblyQualifiedName;
        }

        public Type GetDataType()
        {
            if (_typeCache == null)
            {
                // Type.GetType returns null for a name it cannot resolve and throws for a null
                // DataTypeName; a null result is not cached, so it is retried on the next call.
                _typeCache = Type.GetType(DataTypeName);
            }

            return _typeCache;
        }

        public override string ToString()
        {
            return "Name:" + Name + " Type:" + GetDataType()?.Name;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var info = (PortInfo) obj;
            return ComponentId == info.ComponentId &&
                   Name == info.Name &&
                   GetDataType() == info.GetDataType();
        }

        public override int GetHashCode()
        {
            return ((17 * 23 + (ComponentId != null ? ComponentId.GetHashCode() : 0)) * 23 +
                    (Name != null ? Name.GetHashCode() : 0)) * 23 +
                   (GetDataType() != null ? GetDataType().GetHashCode() : 0);
        }

        /// <summary>
        /// Copies only the three strings, so the clone resolves its Type again from DataTypeName.
        /// </summary>
        public object Clone()
        {
            var portInfo = new PortInfo()
            {
                ComponentId = ComponentId,
                Name = Name,
                DataTypeName = DataTypeName
            };
            return portInfo;
        }
    }
}
