/*
 * Builds and queries 3D paths held as ordered Pose3D arrays, where each pair of neighbouring
 * entries forms a straight segment. The generators step forward from a start pose.
 * GetTotalDistance and the segment test in InPath use positions only. Project keeps the nearest of
 * the per-segment projections, and Lerp densifies each segment through Pose3D.LerpByDistance.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Norvilin.Robobase.Geometry
{
    /// <summary>
    /// 规划路径生成
    /// </summary>
    public static class PathKit
    {
        /// <summary>
        /// 生成一条线
        /// </summary>
        /// <param name="initPose"></param>
        /// <param name="distance"></param>
        /// <param name="pointCount"></param>
        /// <returns></returns>
        public static Pose3D[] GenerateLinePath(Pose3D initPose, double distance, int pointCount)
        {
            // pointCount must be at least 1 for path[0] to exist. With 1 point the loop is
            // skipped, so the division by pointCount - 1 never runs.
            var path = new Pose3D[pointCount];
            path[0] = initPose;
            for (int i = 1; i < pointCount; i++)
            {
                // Takes equal steps along the current heading: distance 10 with 5 points moves 2.5
                // each time and ends 10 from the start.
                path[i] = path[i - 1].MoveForward(distance / (pointCount - 1));
            }

            return path;
        }

        /// <summary>
        /// 生成一条随机路径
        /// </summary>
        /// <param name="initPose"></param>
        /// <param name="distance"></param>
        /// <param name="pointCount"></param>
        /// <returns></returns>
        public static Pose3D[] GenerateRandomPath(Pose3D initPose, double distance, int pointCount)
        {
            var path = new Pose3D[pointCount];
            path[0] = initPose;
            for (int i = 1; i < pointCount; i++)
            {
                path[i] = path[i - 1].MoveForward(distance / (pointCount - 1));
                // The turn of 0 to π about Z comes after the move, so it changes the heading of
                // the next step, not this point's position.
                path[i] = path[i].RotateByZ(MathExtend.random.NextDouble() * Math.PI);
            }

            return path;
        }

        /// <summary>
        /// 计算路径的总长度
        /// </summary>
        public static double GetTotalDistance(Pose3D[] path)
        {
            double totalDistance = 0;

            // Sums straight-line gaps between positions, so orientation never adds length. A
            // single point gives 0 because the loop makes no pass.
            if (path.Length == 0)
            {
                return 0;
            }

            for (int i = 1; i < path.Length; i++)
            {
                totalDistance += Vector3.Distance(path[i - 1].Position, path[i].Position);
            }

            return totalDistance;
        }

        /// <summary>
        /// 判断一个点是否在路径上
        /// </summary>
        public static bool InPath(Pose3D[] path, Pose3D poseA)
        {
            // A vertex within MathExtend's distance tolerance returns true before any segment is
            // tested.
            foreach (var t in path)
            {
                if (MathExtend.IsEqualDistance(Pose3D.Distance(poseA, t), 0))
                {
                    return true;
                }
            }

            for (int i = 1; i < path.Length; i++)
            {
                var p1 = path[i - 1];
                var p2 = path[i];
                var distA = Vector3.Distance(p1.Position, poseA.Position);
                var distB = Vector3.Distance(p2.Position, poseA.Position);
                var distC = Vector3.Distance(p1.Position, p2.Position);
                // P lies on segment p1–p2 when |p1P| + |Pp2| equals |p1p2|, and any point off the
                // segment makes the sum larger. For p1=(0,0,0), p2=(2,0,0) and P=(1,0,0): 1 + 1 =
                // 2.
                if (MathExtend.IsEqualDistance(distA + distB, distC))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 将一个点到路径上
        /// </summary>
        /// <param name="path">要投影的路径</param>
        /// <param name="pose">要投影路径上的坐标点</param>
        /// <returns>
        /// <para>是否成功投影到线段上</para>
        /// <para>投影点</para>
        /// </returns>
        public static (bool, Pose3D) Project(Pose3D[] path, Pose3D pose)
        {
            double minDistance = double.MaxValue; // 最小误差
            Pose3D projectedPoint = null; // 投影点
            bool projected = false; // 是否能投影
            // The strict < keeps the earliest segment on ties. With fewer than two points no
            // segment is tried, and the result is (false, null).
            for (int i = 1; i < path.Length; i++)
            {
                // 对线段进行投影
                var result = Project(pose, path[i - 1], path[i]);
                var projected1 = result.Item1;
                var newProjectedPoint = result.Item2;
                var newDistance = Pose3D.Distance(pose, newProjectedPoint);
                if (newDistance < minDistance)
                {
                    minDistance = newDistance; // 最小误差
                    projectedPoint = newProjectedPoint; // 投影点
                    projected = projected1; // 是否能投影
                }
            }

            return (projected, projectedPoint);
        }

        /// <summary>
        /// 点向量投影法 <para></para>
        /// d = (AP * AB) / (AB * AB)
        /// </summary>
        /// <param name="p">要投影的点</param>
        /// <param name="p1">线段上的点1</param>
        /// <param name="p2">线段上的点2</param>
        /// <returns>
        /// <para>是否成功投影到线段上</para>
        /// <para>投影点</para>
        /// </returns>
        public static (bool, Pose3D) Project(Pose3D p, Pose3D p1, Pose3D p2)
        {
            var AB = p2.Position - p1.Position;
            var AP = p.Position - p1.Position;

            // A zero-length segment would make Dot(AB, AB) zero in the division below, so p1 is
            // returned directly.
            if (AB == Vector3.Zero)
            {
                return (true, new Pose3D(p1.Position, p1.Orientation));
            }

            if (AP == Vector3.Zero)
            {
                return (true, new Pose3D(p1.Position, p1.Orientation));
            }

            // 计算投影向量AC = AB * r
            var r = Vector3.Dot(AB, AP) / Vector3.Dot(AB, AB);
            // r is the fraction along AB. For p1=(0,0,0), p2=(4,0,0) and p=(1,3,0): r = 4/16 =
            // 0.25 and C=(1,0,0).
            var posC = p1.Position + r * AB;

            // Outside [0,1] the foot of the perpendicular lies beyond an end, so the nearer
            // endpoint is returned with false.
            if (r < 0)
            {
                return (false, new Pose3D(p1.Position, p1.Orientation));
            }

            if (r > 1)
            {
                return (false, new Pose3D(p2.Position, p2.Orientation));
            }

            // 差值计算方向

            var orientationC = Quaternion.Lerp(p1.Orientation, p2.Orientation, r);

            // Orientation is blended with the same r as the position.
            return (true, new Pose3D(posC, orientationC));
        }

        public static Pose3D[] Lerp(Pose3D[] path, double distance)
        {
            // Take(1) keeps the start pose, and an empty input gives an empty result. Skip(1)
            // drops the first pose of each LerpByDistance result, so the start pose is taken only
            // from Take(1).
            var result = path.Take(1).ToList();
            for (int i = 1; i < path.Length; i++)
            {
                result.AddRange(Pose3D.LerpByDistance(path[i - 1], path[i], distance).Skip(1));
            }

            return result.ToArray();
        }
    }
}
