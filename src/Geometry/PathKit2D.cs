/*
 * Builds 2D paths as Pose2D arrays. Straight paths and randomly turning paths step forward from a
 * start pose, another path turns by a fixed angle at each step, and a ring of poses is placed
 * around a centre point. The random turns draw from one static Random shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Geometry
{
    public class PathKit2D
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// 生成一条直线路径
        /// </summary>
        public static Pose2D[] GenerateLinePath(Pose2D initPose, double distance, int pointCount)
        {
            var path = new Pose2D[pointCount];
            path[0] = initPose;
            for (int i = 1; i < pointCount; i++)
            {
                // Step is distance / (pointCount - 1). With one point the loop is skipped, and
                // zero points throws on path[0].
                path[i] = path[i - 1].MoveForward(distance / (pointCount - 1));
            }

            return path;
        }

        /// <summary>
        /// 生成一条随机路径
        /// </summary>
        public static Pose2D[] GenerateRandomPath(Pose2D initPose, double distance, int pointCount)
        {
            var path = new Pose2D[pointCount];
            path[0] = initPose;
            for (int i = 1; i < pointCount; i++)
            {
                path[i] = path[i - 1].MoveForward(distance / (pointCount - 1));
                // Rotate adds 0 to π to the heading after the move, which steers the next step.
                path[i] = path[i].Rotate(random.NextDouble() * Math.PI);
            }

            return path;
        }

        /// <summary>
        /// 生成一条圆弧路径
        /// </summary>
        /// <param name="initPose">初始位姿</param>
        /// <param name="radius">圆弧半径</param>
        /// <param name="pointCount">要生成的位姿数量（圆弧上的点数）</param>
        /// <param name="direction">旋转方向（1为逆时针，-1为顺时针）</param>
        public static Pose2D[] GenerateCircularPath(
            Pose2D initPose,
            float radius,
            int pointCount,
            int direction = 1)
        {
            var path = new List<Pose2D>();

            // 计算弧长和角度步长, 每一个点的角度 = 360 / pointCount
            var arcLength = MathExtend.PIx2 * radius / pointCount;
            var angleStep = MathExtend.PIx2 / pointCount * direction;

            Pose2D currentPose = initPose;

            // 生成圆弧路径
            for (int i = 0; i < pointCount; i++)
            {
                // 记录当前位姿
                path.Add(currentPose);

                // 计算下一个位姿
                double nextHeading = currentPose.Direction + angleStep;
                // The heading turns before the move. A direction of -1 makes angleStep negative,
                // giving clockwise travel.
                double dx = arcLength * Math.Cos(nextHeading);
                double dy = arcLength * Math.Sin(nextHeading);

                // 生成新位姿
                currentPose = new Pose2D(
                    new System.Numerics.Vector2(
                        x: Convert.ToSingle(currentPose.Position.X + dx),
                        y: Convert.ToSingle(currentPose.Position.Y + dy)
                    ),
                    nextHeading
                );
            }

            return path.ToArray();
        }

        /// <summary>
        /// 固定中心点, 围绕中心点，生成圆形路径
        /// </summary>
        /// <param name="center"></param>
        /// <param name="radius"></param>
        /// <param name="pointCount"></param>
        /// <returns></returns>
        public static Pose2D[] GenerateCenterCirclePath(Pose2D center, float radius, int pointCount)
        {
            Pose2D[] path = new Pose2D[pointCount];
            float angleStep = (float)(MathExtend.PIx2 / pointCount);
            for (int i = 0; i < pointCount; i++)
            {
                float angle = i * angleStep;
                float x = center.Position.X + radius * (float)Math.Cos(angle);
                float y = center.Position.Y + radius * (float)Math.Sin(angle);
                // Each pose's heading is its polar angle from the centre, so it points outward,
                // and the first point sits on +X. The centre's own Direction is not used.
                path[i] = new Pose2D(x, y, angle);
            }

            return path;
        }
    }
}
