/*
 * Named-property store that components implement: values are set, read, renamed and removed by
 * name and may carry text descriptions, while SerializeProperties exposes a read-only view that
 * JsonIgnore keeps out of Json.NET output.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Norvilin.Robobase
{
    public interface IProperty
    {
        void SetProperty(string propertyName, object propertValue);


        /// <summary>
        /// 返回属性值
        /// 当属性值为组件引用时 有可能返回null（该引用真实值属于组件的特殊化保存方式）
        /// 组件引用 如果需要取值，需要通过特定接口返回特定值
        /// 组件容器本身为IComponent 因此组件引用可以通过IComponent 同意返回真实值
        /// 因此所有IComponent均不允许返回Null
        /// </summary>
        object GetProperty(string propertyName);

        bool IsPropertyExist(string propertyName);

        bool RemoveProperty(string propertyName);
        
        bool RenameProperty(string oldName, string newName);


        List<string> GetPropertyNames();


        string GetPropertyDescription(string propertyName);


        void AddPropertyDescription(string propertyName, string description);


        /// <summary>
        /// 属性序列化Dictionary
        /// </summary>
        [JsonIgnore]
        ReadOnlyDictionary<string, object> SerializeProperties { get; }

        /// <summary>
        /// Reference values are added as key/value pairs and cleared all at once; no per-key
        /// removal is declared.
        /// </summary>
        void ClearReferenceProperty();
        void AddReferenceValue(string key, object value);
    }
}
