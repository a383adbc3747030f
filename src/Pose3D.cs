/*
 * Represents a 3D position plus a quaternion orientation, built from radian Euler angles or a
 * quaternion. Its transform methods return new poses rather than changing this one. ISerializable
 * support writes the seven float components under fixed names, which the protected constructor
 * reads back. Static helpers make random poses inside a sphere, interpolate between poses, and
 * split a path into steps no longer than a given distance. Equals is tolerant: positions within
 * 0.001, and orientations whose absolute dot product is at least 0.999, so q and -q count as
 * equal.
 */
using Norvilin.Robobase.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;

namespace Norvilin.Robobase
{
    /// <summary>
    /// 三维位姿
    /// </summary>
    [Serializable]
    public class Pose3D : ISerializable
    {
        /// <summary>
        /// Maximum position distance for Equals to treat two poses as the same.
        /// </summary>
        public const double PoseEpsilon = 0.001;
        /// <summary>
        /// Equals accepts orientations with an absolute dot product of at least 1 - 0.001.
        /// </summary>
        public const double QuaternionEpsilon = 0.001;
        /// <summary>
        /// One generator shared by all the random helpers.
        /// </summary>
        private static readonly Random random=new Random();
        /// <summary>
        /// Key names must match those written in GetObjectData exactly.
        /// </summary>
        protected Pose3D(SerializationInfo info,StreamingContext context)
        {
            Position = new Vector3(info.GetSingle("Position_X"), info.GetSingle("Position_Y"), info.GetSingle("Position_Z"));
            Orientation = new Quaternion(info.GetSingle("Orientation_X"), info.GetSingle("Orientation_Y"), info.GetSingle("Orientation_Z"), info.GetSingle("Orientation_W"));
        }

        /// <summary>
        /// Default pose: the origin with no rotation.
        /// </summary>
        public Pose3D() : this(Vector3.Zero, Quaternion.Identity)
        {

        }

        /// <param name="angleX">弧度制</param>
        /// <param name="angleY">弧度制</param>
        /// <param name="angleZ">弧度制</param>
        public Pose3D(float x, float y, float z, float angleX, float angleY, float angleZ)
            : this(new Vector3(x, y, z), new Vector3(angleX, angleY, angleZ))
        {
        }

        /// <param name="angleX">弧度制</param>
        /// <param name="angleY">弧度制</param>
        /// <param name="angleZ">弧度制</param>
        public Pose3D(double x, double y, double z, double angleX, double angleY, double angleZ)
            : this(new Vector3((float)x, (float)y, (float)z), new Vector3((float)angleX, (float)angleY, (float)angleZ))
        {

        }

        /// <summary>
        /// 欧拉角采用弧度制
        /// </summary>
        public Pose3D(Vector3 position, Vector3 eulerAngle)
            : this(position, MathExtend.CreateQuaternionFromRollPitchYaw(eulerAngle.X, eulerAngle.Y, eulerAngle.Z))
        {

        }

        /// <summary>
        /// Every other value constructor chains here; the values are stored as given, with no
        /// normalization.
        /// </summary>
        public Pose3D(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }

        public Pose3D(Pose3D pose)
        {
            // Vector3 and Quaternion are structs, so copying their components has the same effect
            // as plain assignment.
            Position = new Vector3(pose.Position.X, pose.Position.Y, pose.Position.Z);
            Orientation = new Quaternion(pose.Orientation.X, pose.Orientation.Y, pose.Orientation.Z, pose.Orientation.W);
        }

        /// <summary>
        /// 位置
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        /// 朝向，采用四元数
        /// </summary>
        public Quaternion Orientation { get; set; }
        /// <summary>
        /// Writes the keys that the protected constructor reads.
        /// </summary>
        public void GetObjectData(SerializationInfo info,StreamingContext context)
        {
            info.AddValue("Position_X",Position.X);
            info.AddValue("Position_Y", Position.Y);
            info.AddValue("Position_Z", Position.Z);
            info.AddValue("Orientation_X",Orientation.X);
            info.AddValue("Orientation_Y", Orientation.Y);
            info.AddValue("Orientation_Z", Orientation.Z);
            info.AddValue("Orientation_W", Orientation.W);
        }

        /// <summary>
        /// The Z rotation is multiplied on the right of Orientation, while Rotate multiplies on the
        /// left, so the two compose in opposite order.
        /// </summary>
        public Pose3D RotateByZ(double angle)
        {
            Quaternion rotation = MathExtend.CreateQuaternionFromAxisAngle(Vector3.UnitZ, angle);
            return new Pose3D(Position, Orientation * rotation);
        }

        /// <summary>
        /// 按四元数进行局部旋转，先进行四元数旋转，再使用原位姿进行修饰
        /// </summary>
        public Pose3D Rotate(Quaternion quaternion)
        {
            // The incoming quaternion is on the left of the current Orientation.
            return new Pose3D(Position, quaternion * Orientation);
        }

        /// <summary>
        /// 向前平移
        /// </summary>
        public Pose3D MoveForward(double distance)
        {
            // Forward is local +X. With Orientation a 90° turn about Z, MoveForward(2) adds
            // (0,2,0) to Position.
            return Move(new Vector3((float)distance, 0, 0));
        }

        /// <summary>
        /// 按局部坐标平移
        /// </summary>
        public Pose3D Move(Vector3 translation)
        {
            // The translation is rotated by Orientation into world axes and added to Position;
            // Orientation is unchanged.
            return new Pose3D(Position + Vector3.Transform(translation, Orientation), Orientation);
        }

        /// <summary>
        /// 转换为弧度制
        /// </summary>
        public Vector3 EulerAngles()
        {
            return MathExtend.ToEulerAnglesYXZ(Orientation);
        }

        public override string ToString()
        {
            return $"Position: {Position}, EulerAngles: {EulerAngles()}, Quaternion: {Orientation}";
        }

        public static Pose3D GetRandomPose()
        {
            // Uses the origin as center and a radius of 10.
            return GetRandomPose(Vector3.Zero, 10);
        }

        /// <summary>
        /// 获取随机点
        /// </summary>
        /// <param name="center">基准点</param>
        /// <param name="distance">偏移</param>
        public static Pose3D GetRandomPose(Vector3 center, double distance)
        {
            // The position is spread evenly through the ball's volume.
            Vector3 position = RandomPointInsideSphere(center, distance);

            // Each angle is uniform in [0, 2π) radians.
            double angleX = (((float)random.NextDouble() * 2f) * Math.PI);
            double angleY = (((float)random.NextDouble() * 2f) * Math.PI);
            double angleZ = (((float)random.NextDouble() * 2f) * Math.PI);
            return new Pose3D(position, new Vector3((float)angleX, (float)angleY, (float)angleZ));
        }

        /// <summary>
        /// 获取随机点
        /// </summary>
        public static Vector3 RandomPointInsideSphere(Vector3 center, double radius)
        {
            // 生成球面上的随机点
            double theta = MathExtend.PIx2 * random.NextDouble();
            // acos(2u−1) makes cos(phi) uniform, so directions spread evenly over the sphere
            // instead of bunching at the poles.
            double phi = Math.Acos(2.0 * random.NextDouble() - 1.0);
            // 生成随机半径
            double r = Math.Pow(random.NextDouble(), 1.0 / 3.0) * radius;

            // 计算随机点的坐标
            double x = r * Math.Sin(phi) * Math.Cos(theta) + center.X;
            // r is the cube root of a uniform value times radius, which keeps the density even by
            // volume; half of the points fall within about 0.794 × radius.
            double y = r * Math.Sin(phi) * Math.Sin(theta) + center.Y;
            double z = r * Math.Cos(phi) + center.Z;

            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// 线性插值
        /// </summary>
        /// <param name="pose1">原始姿态</param>
        /// <param name="pose2">目标姿态</param>
        /// <param name="amount">插值比例</param>
        public static Pose3D Lerp(Pose3D pose1, Pose3D pose2, double amount)
        {
            // Only NaN is rejected; amounts below 0 or above 1 are passed on unchecked.
            if (double.IsNaN(amount))
            {
                throw new ArgumentNullException("amount must be in 0 and 1");
            }
            Vector3 position = Vector3.Lerp(pose1.Position, pose2.Position, (float)amount);
            // Position is interpolated linearly and orientation spherically, with the same
            // fraction.
            Quaternion q = Quaternion.Slerp(pose1.Orientation, pose2.Orientation, (float)amount);
            return new Pose3D(position, q);
        }

        /// <summary>
        /// 根据距离划分两个位置点
        /// </summary>
        public static Pose3D[] LerpByDistance(Pose3D pose1, Pose3D pose2, double distance)
        {
            // If the poses are already close enough, the result is just the two given instances,
            // not copies.
            if (Distance(pose1, pose2) <= distance)
            {
                return new Pose3D[] { pose1, pose2 };
            }
            else
            {
                var ret = new List<Pose3D>();
                // amount is the fraction of the total length covered by one step. Example: poses
                // 10 apart with distance 3 give amount 0.3. Poses are made at 0, 3, 6 and 9, then
                // pose2 at 10, five in all.
                var amount = distance / Vector3.Distance(pose1.Position, pose2.Position);
                Pose3D pose;
                int i = 0;
                do
                {
                    pose = Lerp(pose1, pose2, i * amount);
                    ret.Add(pose);
                    i++;
                }
                while (Distance(pose, pose2) > distance);
                ret.Add(pose2);
                return ret.ToArray();
            }
        }

        /// <summary>
        /// 计算两点之间的距离
        /// </summary>
        public static double Distance(Pose3D pose1, Pose3D pose2)
        {
            // Position only; orientation does not affect the distance.
            return Vector3.Distance(pose1.Position, pose2.Position);
        }

        public override bool Equals(object obj)
        {
            if (obj is Pose3D pose)
            {
                // Both position and orientation must be within their tolerances.
                return Vector3.Distance(Position, pose.Position) <= PoseEpsilon && Math.Abs(Quaternion.Dot(Orientation, pose.Orientation)) >= 1 - QuaternionEpsilon;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // unchecked lets the 17/23 hash combination wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Position.GetHashCode();
                hash = hash * 23 + Orientation.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// 创建一个当前对象的副本。
        /// </summary>
        /// <returns>当前对象的副本。</returns>
        public Pose3D Copy()
        {
            // 复制向量和四元数，以确保对副本的修改不会影响原始对象。
            Vector3 newPosition = new Vector3(Position.X, Position.Y, Position.Z);
            // Both are structs, so this is the same as copying the values directly.
            Quaternion newOrientation = new Quaternion(Orientation.X, Orientation.Y, Orientation.Z, Orientation.W);
            // 使用复制后的向量和四元数创建一个新的 Pose3D 对象。
            return new Pose3D(newPosition, newOrientation);
        }

        public Pose2D ToPose2D()
        {
            // Keeps X and Y, drops Z, and uses the Z component of EulerAngles as the heading.
            return new Pose2D(Position.X, Position.Y, EulerAngles().Z);
        }
    }
}
