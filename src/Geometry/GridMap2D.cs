/*
 * Stores a 2D grid as one row-major double array and gives bounds-checked access by [row, col], by
 * GridCell and by Point2D. The constructor fixes the cell counts from the metric size and
 * resolution and places GridOrigin at the grid centre. LocalToGrid and GridToLocal map
 * sensor-local metres to that centre-based grid and back. The Each overloads visit every cell in
 * parallel, so callbacks run concurrently in no set order and must be thread-safe.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Geometry {
    /// <summary>
    /// 2D 栅格地图。
    ///
    /// <para>
    /// 该类型内部使用一个一维浮点数组来表示一张指定宽高和分辨率的地图，
    /// 其中宽高单位为米，而分辨率单位为米/栅格。
    /// </para>
    /// <para>
    /// 栅格地图中的栅格通过 <see cref="GridCell" /> 位置来表示，
    /// 而通过下标访问器（<see cref="this[int,int]" />）来访问的栅格位置采用的是 <b>[行,列]</b> 坐标系。
    /// 栅格坐标系是按[行,列]进行映射，与 Unity 和 PCL 点云格式一致。
    /// 而机器人和大部分 (x,y) 坐标系均需要使用 <c>[x,y]</c> 进行访问，故还需要进行转换。
    /// </para>
    /// </summary>
    [Serializable]
    public class GridMap2D {
        /// <summary>
        /// 获取地图宽度，单位为米。
        /// </summary>
        public double Width { get; private set; }

        /// <summary>
        /// 获取地图高度，单位为米。
        /// </summary>
        public double Height { get; private set; }

        /// <summary>
        /// 获取地图分辨率，单位为米/栅格。
        /// </summary>
        public double Resolution { get; private set; }

        /// <summary>
        /// 获取栅格地图数据。
        /// </summary>
        public double[] GridData { get; }

        /// <summary>
        /// 获取栅格地图的的原点，即栅格地图的中心。
        /// </summary>
        public Point2D GridOrigin { get; private set; }

        /// <summary>
        /// 获取栅格地图的世界坐标系的原点。
        /// </summary>
        public Pose2D WorldOrigin { get; private set; }

        /// <summary>
        /// 获取栅格地图宽度。
        /// </summary>
        public int GridWidth { get; private set; }

        /// <summary>
        /// 获取栅格地图高度。
        /// </summary>
        public int GridHeight { get; private set; }

        /// <summary>
        /// 获取栅格地图的栅格数量。
        /// </summary>
        public long GridDataLength { get; }

        /// <summary>
        /// 初始化 2D 栅格地图。
        /// </summary>
        /// <param name="width">宽度。</param>
        /// <param name="height">高度。</param>
        /// <param name="resolution">分辨率。</param>
        /// <param name="worldOrigin">世界坐标系的原点。</param>
        public GridMap2D(double width, double height, double resolution, Pose2D worldOrigin = null) {
            Width = width;
            Height = height;
            WorldOrigin = worldOrigin ?? Pose2D.Zero;
            // Cell counts round up so the grid covers the whole area, and the requested resolution
            // is kept for both axes. For example, width 10 at resolution 0.3 gives 34 columns.
            GridWidth = (int) Math.Ceiling(Width / resolution);
            GridHeight = (int) Math.Ceiling(Height / resolution);
            Resolution = resolution;
            // The long cast keeps the cell count from overflowing int.
            GridDataLength = (long) GridWidth * GridHeight;
            // GridOrigin.X is the centre row and GridOrigin.Y the centre column. For 20 rows by 34
            // columns this gives (9.5, 16.5), halfway between the two middle cells when a count is
            // even.
            GridOrigin = new Point2D((GridHeight - 1) / 2f, (GridWidth - 1) / 2f);
            GridData = new double[GridDataLength];
        }

        /// <summary>
        /// 访问该地图中指定位置的栅格值。
        /// 位置超出栅格地图范围时，读取返回 <see cref="double.NaN" />，写入被忽略。
        /// </summary>
        /// <param name="row">行坐标。</param>
        /// <param name="col">列坐标。</param>
        public double this[int row, int col] {
            get {
                if (row < 0 || row >= GridHeight || col < 0 || col >= GridWidth) {
                    return double.NaN;
                }
                // Row-major layout: cell [row, col] sits at row * GridWidth + col, computed in
                // long so large maps do not overflow.
                return GridData[(long) row * GridWidth + col];
            }

            set {
                if (row < 0 || row >= GridHeight || col < 0 || col >= GridWidth) {
                    return;
                }
                GridData[(long) row * GridWidth + col] = value;
            }
        }

        /// <summary>
        /// 访问该地图中指定位置的栅格值。
        /// </summary>
        /// <param name="cell">栅格位置。</param>
        public double this[GridCell cell] {
            // GridCell.X is taken as the row and GridCell.Y as the column.
            get { return this[cell.X, cell.Y]; }

            set { this[cell.X, cell.Y] = value; }
        }

        /// <summary>
        /// 访问该地图中指定位置的栅格值。
        /// 该值采用 Unity 坐标系，而非栅格坐标系。
        /// 需要与坐标点之间的转换请使用 <see cref="LocalToGrid" /> 方法。
        /// </summary>
        /// <param name="gridPoint">栅格位置。</param>
        public double this[Point2D gridPoint] {
            // The point goes through a GridCell, whose double constructor rounds fractional
            // coordinates such as those from LocalToGrid, and then through the row/column indexer.
            get { return this[new GridCell(gridPoint.X, gridPoint.Y)]; }

            set { this[new GridCell(gridPoint.X, gridPoint.Y)] = value; }
        }

        /// <summary>
        /// 克隆当前栅格地图。
        /// 该克隆是一个深克隆。
        /// </summary>
        /// <returns>克隆后栅格地图副本。</returns>
        public GridMap2D Clone() {
            // Rebuilt from the same Width, Height, Resolution and WorldOrigin, after which
            // GridData is copied element by element into the new array.
            GridMap2D clone = new GridMap2D(Width, Height, Resolution, WorldOrigin);
            GridData.CopyTo(clone.GridData, 0);
            return clone;
        }

        /// <summary>
        /// 将整个 <see cref="GridData" /> 地图的数据填充成相同的值。
        /// 可以利用该方法实现地图复位的功能。
        /// </summary>
        /// <param name="value">填充的值。</param>
        public void FillFullGrid(double value = 0.0) => GridData.AsSpan().Fill(value);

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">地图栅格迭代器。</param>
        public void Each(Action<GridCell> action) {
            // GridDataLength is long, so this uses the long overload of Parallel.For. Row and
            // column are recovered by division and remainder, so index 70 with 34 columns is row
            // 2, column 2. The long values bind to GridCell's double constructor, which keeps
            // whole numbers unchanged.
            int nWidth = GridWidth;
            Parallel.For(0L, GridDataLength,
                index => {
                    long nRow = index / nWidth;
                    long nCol = index % nWidth;
                    action(new GridCell(nRow, nCol));
                });
        }

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">地图栅格迭代器。</param>
        public void Each(Action<GridCell, double> action) {
            int nWidth = GridWidth;
            // The index overload of Parallel.ForEach supplies each element's array position, which
            // is split into row and column as above.
            Parallel.ForEach(GridData, (value, state, index) => {
                long nRow = index / nWidth;
                long nCol = index % nWidth;
                action(new GridCell(nRow, nCol), value);
            });
        }

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">
        /// 地图栅格迭代器。
        /// 迭代到返回 <c>false</c> 的栅格时结束迭代。
        /// </param>
        public void Each(Func<GridCell, double, bool> action) {
            int nWidth = GridWidth;
            Parallel.ForEach(GridData, (value, state, index) => {
                long nRow = index / nWidth;
                long nCol = index % nWidth;
                if (!action(new GridCell(nRow, nCol), value)) {
                    // Break stops new iterations above this index from starting. Lower indices and
                    // iterations already running still complete, so cells after the false one may
                    // still be visited.
                    state.Break();
                }
            });
        }

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">地图栅格迭代器。</param>
        public void Each(Action<int, int> action) {
            int nWidth = GridWidth;
            Parallel.ForEach(GridData, (value, state, index) => {
                long nRow = index / nWidth;
                long nCol = index % nWidth;
                // The narrowing casts cannot overflow, because row and column are always below
                // GridHeight and GridWidth.
                action((int) nRow, (int) nCol);
            });
        }

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">地图栅格迭代器。</param>
        public void Each(Action<int, int, double> action) {
            int nWidth = GridWidth;
            Parallel.ForEach(GridData, (value, state, index) => {
                long nRow = index / nWidth;
                long nCol = index % nWidth;
                action((int) nRow, (int) nCol, value);
            });
        }

        /// <summary>
        /// 遍历栅格地图数据。
        /// </summary>
        /// <param name="action">
        /// 地图栅格迭代器，迭代到返回 <c>false</c> 的栅格时结束迭代。
        /// </param>
        public void Each(Func<int, int, double, bool> action) {
            int nWidth = GridWidth;
            Parallel.ForEach(GridData, (value, state, index) => {
                long nRow = index / nWidth;
                long nCol = index % nWidth;
                if (!action((int) nRow, (int) nCol, value)) {
                    state.Break();
                }
            });
        }

        /// <summary>
        /// 将给定的局部坐标系下的坐标位置转换为栅格位置。
        /// </summary>
        /// <remarks>
        /// 主要用于雷达的局部坐标系和栅格坐标系之间的相互转换使用。
        /// </remarks>
        /// <param name="position">指定的局部坐标系下的坐标位置。</param>
        /// <returns>栅格位置。</returns>
        public Point2D LocalToGrid(Vector2 position) {
            // GridToLocal的反向计算
            // X
            double gridX = -position.X / Resolution + GridOrigin.X;
            // Y
            double gridY = -position.Y / Resolution + GridOrigin.Y;
            // Local +X lowers the row and local +Y lowers the column. With resolution 0.5 and
            // GridOrigin (9.5, 16.5), local (1, -2) gives (7.5, 20.5), left fractional for the
            // caller to round.
            return new Point2D(gridX, gridY);
        }

        /// <summary>
        /// 将给定的栅格位置转换为局部坐标系下的坐标位置。
        /// </summary>
        /// <remarks>
        /// 主要用于雷达的局部坐标系和栅格坐标系之间的相互转换使用。
        /// </remarks>
        /// <param name="gridPosition">栅格位置。</param>
        /// <returns>指定的局部坐标系下的坐标位置。</returns>
        public Vector2 GridToLocal(Point2D gridPosition) {
            // LocalToGrid的反向计算
            // X
            double localX = (GridOrigin.X - gridPosition.X) * Resolution;
            // Y
            double localY = (GridOrigin.Y - gridPosition.Y) * Resolution;
            // Undoes LocalToGrid exactly: (9.5 - 7.5) * 0.5 = 1 and (16.5 - 20.5) * 0.5 = -2. The
            // result is narrowed to float for Vector2.
            return new Vector2((float) localX, (float) localY);
        }
    }
}
