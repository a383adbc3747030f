/*
 * Attribute that carries display text for a component class or field. The constructor fixes an
 * English name, a Chinese name and a short description, and an optional long description and help
 * link are set by name. A target can carry it only once.
 */
namespace Norvilin.Robobase
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// 描述标签
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = false)]
    public class Description : Attribute
    {
        public Description(string name, string nameInChinese, string shortDescription)
        {
            this.Name = name;
            this.NameInChinese = nameInChinese;
            this.ShortDescription = shortDescription;
        }

        /// <summary>
        /// 英文名
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 中文名
        /// </summary>
        public string NameInChinese { get; private set; }

        /// <summary>
        /// 简短描述
        /// </summary>
        public string ShortDescription { get; private set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        public string LongDescription { get; set; }

        /// <summary>
        /// 帮助文件连接
        /// </summary>
        public string DocUrl { get; set; }

        /// <summary>
        /// 组件信息
        /// </summary>
        /// <returns>组件信息.</returns>
        public override string ToString()
        {
            // Null members join as empty text, so an unset LongDescription or DocUrl prints its
            // label with nothing after it.
            return "Name:" + this.Name + ",NameInChinese:" + this.NameInChinese + ",ShortDescription:" + this.ShortDescription
                + ",LongDescription:" + this.LongDescription + ",DocUrl:" + this.DocUrl;
        }
    }
}
