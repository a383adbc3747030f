/*
 * Holds a 3D pose with a weight for particle-based localization. Both are serialized through
 * ISerializable under the keys Pose and Weight.
 */
using System;
using System.Runtime.Serialization;

namespace Norvilin.Robobase.Geometry {
    /// <summary>
    /// 表示地图中的静止粒子。
    /// </summary>
    [Serializable]
    public class Particle : ISerializable {
        #region 构造方法

        public Particle(Pose3D pose, double weight) {
            Pose = pose;
            Weight = weight;
        }

        #endregion

        #region 实用方法

        // 用于创建新随机数的随机数发生器
        private static readonly Random rnd = new Random();

        #endregion

        #region 重写方法

        /// <summary>
        /// Deserialization constructor. Its keys and types must match those written by
        /// GetObjectData, or reading a stream fails.
        /// </summary>
        protected Particle(SerializationInfo info, StreamingContext context) {
            Pose = (Pose3D) info.GetValue("Pose", typeof(Pose3D));
            Weight = info.GetDouble("Weight");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("Pose", Pose);
            info.AddValue("Weight", Weight);
        }

        public override bool Equals(object obj) {
            // Equality needs both the exact same weight and an equal Pose. GetHashCode below
            // combines the same two fields, so equal particles hash alike.
            return obj is Particle p && p.Weight.Equals(Weight) && p.Pose.Equals(Pose);
        }

        public override int GetHashCode() {
            unchecked {
                return ((17 * 23) + Pose.GetHashCode()) * 23 + Weight.GetHashCode();
            }
        }

        #endregion

        #region 属性

        /// <summary>
        /// 当前粒子所在的位姿。
        /// </summary>
        public Pose3D Pose;

        /// <summary>
        /// 当前粒子所在位姿的权重。
        /// </summary>
        public double Weight;

        #endregion
    }
}
