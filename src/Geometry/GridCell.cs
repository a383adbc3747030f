/*
 * Holds an immutable integer grid position with value equality, so equal cells compare and hash
 * alike in sets and dictionaries. It converts explicitly to and from Point2D.
 */
using System;

namespace Norvilin.Robobase.Geometry {
    /// <summary>
    /// 栅格位置。
    /// </summary>
    [Serializable]
    public class GridCell {
        /// <summary>
        /// 获取栅格位置 X。
        /// </summary>
        public int X { get; }

        /// <summary>
        /// 获取栅格位置 Y。
        /// </summary>
        public int Y { get; }

        /// <summary>
        /// 初始化 <see cref="GridCell" />。
        /// </summary>
        /// <param name="x">栅格位置的 X 值。</param>
        /// <param name="y">栅格位置的 Y 值。</param>
        public GridCell(int x, int y) {
            X = x;
            Y = y;
        }

        /// <summary>
        /// 初始化 <see cref="GridCell" />。
        /// </summary>
        /// <param name="x">
        /// 栅格位置的 X 值。
        /// 该值将被四舍五入得到真正的栅格位置的 X 值。
        /// </param>
        /// <param name="y">
        /// 栅格位置的 Y 值。
        /// 该值将被四舍五入得到真正的栅格位置的 Y 值。
        /// </param>
        public GridCell(double x, double y) {
            // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
            X = (int) Math.Round(x);
            Y = (int) Math.Round(y);
        }

        public override string ToString() {
            return $"({X}, {Y})";
        }

        public override bool Equals(object obj) {
            return obj is GridCell cell && X == cell.X && Y == cell.Y;
        }

        public override int GetHashCode() {
            unchecked {
                // The hash follows the fields Equals compares: (1, 2) gives (391 + 1) * 23 + 2 =
                // 9018. Unchecked lets large values wrap instead of throwing.
                return ((17 * 23) + X.GetHashCode()) * 23 + Y.GetHashCode();
            }
        }

        public static explicit operator Point2D(GridCell gridCell) {
            return new Point2D(gridCell.X, gridCell.Y);
        }

        public static explicit operator GridCell(Point2D gridPoint) {
            return new GridCell(gridPoint.X, gridPoint.Y);
        }
    }
}
