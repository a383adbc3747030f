/*
 * Pairs a 2D pose with a weight for particle-based localization and serializes both through
 * ISerializable. It can also sample a new particle around a given pose.
 */
using System;
using System.Numerics;
using System.Runtime.Serialization;

namespace Norvilin.Robobase.Geometry {
    /// <summary>
    /// 表示二维地图中的静止粒子。
    /// </summary>
    [Serializable]
    public class Particle2D : ISerializable {
        #region 构造方法

        /// <summary>
        /// Convenience form that builds the Pose2D from x, y and direction.
        /// </summary>
        public Particle2D(double x, double y, double direction, double weight)
            : this(new Pose2D(x, y, direction), weight) { }

        public Particle2D(Pose2D pose, double weight) {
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
        /// Reads the same Pose and Weight keys that GetObjectData writes.
        /// </summary>
        protected Particle2D(SerializationInfo info, StreamingContext context) {
            Pose = (Pose2D) info.GetValue("Pose", typeof(Pose2D));
            Weight = info.GetDouble("Weight");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("Pose", Pose);
            info.AddValue("Weight", Weight);
        }

        public override bool Equals(object obj) {
            return obj is Particle2D p && p.Weight.Equals(Weight) && p.Pose.Equals(Pose);
        }

        /// <summary>
        /// Combines the same fields Equals compares, Pose first and then Weight.
        /// </summary>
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
        public Pose2D Pose;

        /// <summary>
        /// 当前粒子所在位姿的权重。
        /// </summary>
        public double Weight;

        #endregion

        #region 方法

        /// <summary>
        /// Distance and direction angle are delegated to Pose2D, and the weights play no part.
        /// </summary>
        public double DistanceToParticle(Particle2D particle) => Pose.DistanceTo(particle.Pose);

        public double DirectionAngleToParticle(Particle2D particle) => Pose.DirectionAngleTo(particle.Pose);

        /// <summary>
        /// 随机粒子的生成
        /// </summary>
        public static Particle2D GetRandomParticle(Pose2D center, float posSigma, float angleSigma, double weight) {
            // 分别求出三个参数所对应的满足高斯分布的随机数
            double randomX = MathExtend.NextGaussian(center.Position.X, posSigma);
            // Y is drawn with the same posSigma as X, while the direction below uses angleSigma.
            // Each value is drawn around the centre's own coordinate.
            double randomY = MathExtend.NextGaussian(center.Position.Y, posSigma);
            double randomDirection = MathExtend.NextGaussian(center.Direction, angleSigma);
            // The weight is passed through as given and is not derived from the sample.
            return new Particle2D(randomX, randomY, randomDirection, weight);
        }

        #endregion
    }
}
