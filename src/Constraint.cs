namespace Norvilin.Robobase
{
    using System;

    /// <summary>
    /// 约束类.
    /// </summary>
    [Serializable]
    public class Constraint
    {
        /// <summary>
        /// 约束描述信息.
        /// </summary>
        public string Description;

        /// <summary>
        /// 约束生效的属性名.
        /// </summary>
        public string PropertyName;

        /// <summary>
        /// 属性类型.
        /// </summary>
        public Type PropertyType;

        /// <summary>
        /// 约束类型.
        /// </summary>
        public ConstraintType Type;

        /// <summary>
        /// 是否作用于全部端口.
        /// </summary>
        public bool AllPort = true;

        /// <summary>
        /// 是否必须.
        /// </summary>
        public bool Required = true;

        /// <summary>
        /// 获取约束信息.
        /// </summary>
        /// <returns>约束信息.</returns>
        public override string ToString()
        {
            return string.Format("Constraint Type:{0},", this.Type)
                + "PropertyName:" + this.PropertyName + ","
                + string.Format("PropertyType:{0},", this.PropertyType)
                + "Description:" + this.Description + ","
                + string.Format("Required:{0},", this.Required)
                + string.Format("AllPort:{0}", this.AllPort);
        }
    }
}
