/*
 * Wraps a radian value in a class, with implicit conversion from double and text rounded to two
 * decimals.
 */
using System;

namespace Norvilin.Robobase.Geometry
{
    // 弧度类
    public class Radian
    {
        // 角度绝对值,格式(0~3.14,-0~-3.14)
        public double Value { get; set; }

        public Radian()
        {
            Value = 0;
        }

        // 有参构造
        public Radian(double value)
        {
            Value = value;
        }
       
        public static implicit operator Radian(double x)
        {
            return new Radian(x);
        }
        
        static public bool IsValidate(double value, out string errorMsg)
        {
            // Accepts values in [-π, π): π itself fails and -π passes. The constructors and the
            // conversion do not run this check.
            if (value >= Math.PI || value < -Math.PI)
            {
                errorMsg = "角度值超出范围";
                return false;
            }

            errorMsg = null;
            return true;
        }

        public override string ToString()
        {
            // For example, 3.14159 prints as 3.14.
            return this.Value.ToString("F2");
        }
    }
}
