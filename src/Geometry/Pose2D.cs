/*
 * Represents a planar pose as a float Vector2 position plus a heading in radians. Its move,
 * rotate, interpolate and convert operations return new poses. Every heading assignment, in the
 * constructors and in deserialization too, passes through MathExtend.NormalizeRadian. Custom
 * ISerializable support stores the three components under fixed keys. Equality is tolerance-based
 * on position and heading difference, and the random generators place poses around the origin or
 * around a given centre.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Numerics;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Geometry
{
    /// <summary>
    /// 2D位姿
    /// </summary>
    [Serializable]
    public class Pose2D : ISerializable
    {
        /// <summary>
        /// Stored as float, so double inputs from the constructors and from Move are rounded to
        /// single precision.
        /// </summary>
        public Vector2 Position { get; set; }

        public static Pose2D Zero
        {
            get { return new Pose2D(0, 0, 0); }
        }

        private double _direction;
        public double Direction
        {
            get
            {
                return _direction;
            }

            set
            {
                // Because headings are normalized here, no other method needs to wrap an angle
                // before storing it.
                _direction = MathExtend.NormalizeRadian(value);
            }
        }

        public Pose2D()
        {
            this.Position = Vector2.Zero;
            this.Direction = 0;
        }

        public Pose2D(double x, double y, double angle)
        {
            this.Position = new Vector2((float)x, (float)y);
            this.Direction = angle;
        }

        public Pose2D(Vector2 position, double angle)
        {
            this.Position = position;
            this.Direction = angle;
        }

        //序列化用构造函数
        protected Pose2D(SerializationInfo info, StreamingContext context)
        {
            // These key names must match the ones written by GetObjectData.
            this.Position = new Vector2(info.GetSingle("Position_X"), info.GetSingle("Position_Y"));
            this.Direction = info.GetDouble("Direction");
        }

        //序列化处理方法
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Position_X", this.Position.X);
            info.AddValue("Position_Y", this.Position.Y);
            info.AddValue("Direction", this.Direction);
        }
        
        /// <summary>
        /// 获取当前位置与某个点的船头朝向夹角
        /// <para/> 当前位置是(0,0)，目标位置是(1,0)
        /// <para/> 方向角 : (1,0) - (0,0) = 0
        /// <para/> 夹角 : 0度
        /// <param name="p"> 某一点 </param>
        /// <returns> 返回夹角(弧度) </returns>
        /// </summary>
        public double DirectionAngleTo(Pose2D p)
        {
            return DirectionAngle(this, p);
        }

        /// <summary>
        /// 获取p1点与p2点的船头朝向夹角
        /// <para/> 当前位置是(0,0)，目标位置是(1,0)
        /// <para/> 方向角 : (1,0) - (0,0) = 0
        /// <para/> 角度差 : 0度
        /// <param name="p1"> p1 </param>
        /// <param name="p2"> p2 </param>
        /// <returns> 返回夹角(弧度) </returns>
        /// </summary>
        public static double DirectionAngle(Pose2D p1, Pose2D p2)
        {
            // Only the two headings are compared; positions play no part.
            return MathExtend.AngleDifference(p1.Direction, p2.Direction);
        }

        /// <summary>
        /// 计算从当前方向角转动到p的方向角需要旋转的角度,正数代表逆时针旋转,负数顺时针旋转
        /// </summary>
        public double DirectionDeltaTo(Pose2D p)
        {
            return DirectionDelta(this, p);
        }

        /// <summary>
        /// 计算从p1的方向角转动到p2的方向角需要转动多少角度, 正数代表逆时针旋转,负数代表顺时针旋转
        /// </summary>
        public static double DirectionDelta(Pose2D p1, Pose2D p2)
        {
            return MathExtend.DirectionDelta(p1.Direction, p2.Direction);
        }

        public static Pose2D Lerp(Pose2D p1, Pose2D p2, float t)
        {
            var position = Vector2.Lerp(p1.Position, p2.Position, t);
            // Position moves linearly with t. The heading is interpolated by
            // MathExtend.DirectionLerp, whereas Slerp uses DirectionSlerp.
            var angle = MathExtend.DirectionLerp(p1.Direction, p2.Direction, t);
            return new Pose2D(position, angle);
        }

        public static Pose2D Slerp(Pose2D p1, Pose2D p2, float t)
        {
            var position = Vector2.Lerp(p1.Position, p2.Position, t);
            var angle = MathExtend.DirectionSlerp(p1.Direction, p2.Direction, t);
            return new Pose2D(position, angle);
        }

        /// <summary>
        /// 旋转位姿
        /// </summary>
        public Pose2D Rotate(double angle)
        {
            // Multiplying unit complex numbers adds their angles, and Atan2 wraps the sum. Heading
            // π/2 rotated by π gives 3π/2, which is returned as -π/2.
            var pDirUnit = Complex.FromPolarCoordinates(1, Direction);
            var angleDirUnit = Complex.FromPolarCoordinates(1, angle);
            var newDirUnit = pDirUnit * angleDirUnit;
            var newDir = Math.Atan2(newDirUnit.Imaginary, newDirUnit.Real);
            return new Pose2D(this.Position, newDir);
        }

        /// <summary>
        /// 通过坐标变换的方式移动位姿
        /// </summary>
        public Pose2D Move(double x, double y)
        {
            return Move(new Vector2((float)x, (float)y));
        }

        /// <summary>
        /// 通过坐标变换的方式移动位姿
        /// </summary>
        public Pose2D Move(Vector2 vector)
        {
            // The shift is made along the world axes; the heading does not rotate the vector.
            return new Pose2D(this.Position + vector, this.Direction);
        }

        public double DistanceTo(Pose2D p)
        {
            return Vector2.Distance(this.Position, p.Position);
        }

        public static double Distance(Pose2D p1, Pose2D p2)
        {
            return Vector2.Distance(p1.Position, p2.Position);
        }

        public double Magnitude()
        {
            return this.Position.Length();
        }

        public double MagnitudeSquared()
        {
            return this.Position.LengthSquared();
        }

        /// <summary>
        /// 向前移动指定的距离
        /// </summary>
        public Pose2D MoveForward(double distance)
        {
            // A zero distance returns a fresh copy, so the result is never the same object as
            // this.
            if (distance == 0)
            {
                return Copy();
            }

            // Moves along the heading: heading π/2 with distance 2 adds (0, 2).
            var dx = distance * Math.Cos(Direction);
            var dy = distance * Math.Sin(Direction);
            var dv = new Vector2((float)dx, (float)dy);
            return new Pose2D(Position + dv, Direction);
        }

        /// <summary>
        /// 转换为3D位姿
        /// </summary>
        public Pose3D ToPose3D(double z, double angleX, double angleY)
        {
            // The stored, already normalized heading is passed unchanged as the last angle
            // argument.
            return new Pose3D(Position.X, Position.Y, z, angleX, angleY, this._direction);
        }

        /// <summary>
        /// 转换为3D位姿
        /// </summary>
        public Pose3D ToPose3D()
        {
            return ToPose3D(0, 0, 0);
        }

        public Pose2D Copy()
        {
            return new Pose2D(this.Position.X, this.Position.Y, Direction);
        }

        public static double Dot(Pose2D p1, Pose2D p2)
        {
            return Vector2.Dot(p1.Position, p2.Position);
        }

        /// <summary>
        /// 计算p1.Position向量 与 p2.Position向量 的叉积
        /// </summary>
        public static double CrossProduct(Pose2D p1, Pose2D p2)
        {
            // Gives the Z component of the 3D cross product. It is positive when p2 lies
            // counter-clockwise of p1; for example, (1,0) and (0,1) give 1.
            return p1.Position.X * p2.Position.Y - p1.Position.Y * p2.Position.X;
        }

        public override bool Equals(Object obj)
        {
            // If this and obj do not refer to the same type, then they are not equal.
            if (!(obj is Pose2D o))
            {
                return false;
            }

            // Each axis and the heading are compared within a tolerance, so near-equal poses count
            // as equal. An obj that is not a Pose2D, null included, returns false.
            if (Math.Abs(this.Position.X - o.Position.X) > MathExtend.DistanceEpsilon)
            {
                return false;
            }

            if (Math.Abs(this.Position.Y - o.Position.Y) > MathExtend.DistanceEpsilon)
            {
                return false;
            }

            if (Math.Abs(DirectionAngle(this, o)) > MathExtend.AngleEpsilon)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-add wrap on overflow instead of throwing. It mixes the
            // exact position and heading hashes.
            unchecked // 溢出处理
            {
                var hash = 17; // 选择一个初始质数
                hash = hash * 23 + this.Position.GetHashCode(); // 乘以另一个质数
                hash = hash * 23 + this.Direction.GetHashCode(); // 根据需要重复字段
                return hash;
            }

        }

        /// <summary>
        /// 生成0,0附近的位姿
        /// </summary>
        public static Pose2D GetRandomPose2D()
        {
            // Coordinates are drawn between -10000 and 10000 and the heading between -π and π, all
            // through MathExtend.GetRandomInRange.
            var x = MathExtend.GetRandomInRange(-10000, 10000);
            var y = MathExtend.GetRandomInRange(-10000, 10000);
            var d = MathExtend.GetRandomInRange(-Math.PI, Math.PI);

            return new Pose2D(x, y, d);
        }

        /// <summary>
        /// 生成随机位姿
        /// </summary>
        ///<param name="center"></param>
        /// <param name="distance"></param>
        public static Pose2D GetRandomPose2D(Vector2 center, double distance)
        {
            var d = MathExtend.GetRandomInRange(-Math.PI, Math.PI);
            var r = (new Random()).NextDouble() * distance;

            // The point lies at a random radius below distance, along angle d from center. Its
            // heading is that same d, so it faces straight away from center.
            return new Pose2D(center.X + Math.Cos(d) * r, center.Y + Math.Sin(d) * r, d);
        }

        public override string ToString()
        {
            // Writes x, y and direction separated by commas, with no brackets, formatted by the
            // current culture.
            return $"{Position.X},{Position.Y},{Direction}";
        }
    }
}
