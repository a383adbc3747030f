/*
 * Writes a GridMap2D to disk as an uncompressed 24-bit BMP. SaveToBmp turns each cell value into a
 * gray pixel in a row-major byte buffer. SaveBmp then writes the 14-byte file header, the 40-byte
 * info header, and the rows bottom-up with 4-byte row padding.
 */
using System;
using System.IO;

namespace Norvilin.Robobase.Geometry {
    /// <summary>
    /// BMP 工具包。
    /// <remarks>注意 Linux 上可能不能进行绘图。</remarks>
    /// </summary>
    public static class GridMap2DBmp {
        /// <summary>
        /// 将指定的栅格地图转换为 BMP图片格式并保存到指定位置。
        /// </summary>
        /// <param name="path">bmp 文件路径。</param>
        /// <param name="gridMap2D">栅格地图。</param>
        public static bool SaveToBmp(this GridMap2D gridMap2D, string path) {
            // 封装栅格地图为 24 位 BMP 文件格式（3 个字节一组）
            byte[] pixelData = new byte[gridMap2D.GridWidth * gridMap2D.GridHeight * 3];
            // Each runs in parallel, but every cell writes only its own three bytes, so the writes
            // never overlap.
            gridMap2D.Each((cell, value) => {
                var nIndex = (cell.X * gridMap2D.GridWidth + cell.Y) * 3;
                // Value 0 becomes white (255) and 1 becomes black (0), while 0.5 gives 255 - 127 =
                // 128.
                var nGray = 255 - (int) (value * 255);
                pixelData[nIndex] = (byte) nGray;
                pixelData[nIndex + 1] = (byte) nGray;
                pixelData[nIndex + 2] = (byte) nGray;
            });

            // Only the file write is guarded. Errors there are logged through TestKit.Logger and
            // reported as false.
            try {
                SaveBmp(path, gridMap2D.GridWidth, gridMap2D.GridHeight, pixelData);
            } catch (Exception ex) {
                TestKit.Logger.Error(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 保存灰度数据为 24 位 BMP 图片格式。
        /// </summary>
        /// <param name="filePath">BMP 格式图片保存位置。</param>
        /// <param name="width">图片宽度。</param>
        /// <param name="height">图片高度。</param>
        /// <param name="pixelData">灰度数据。</param>
        /// <seealso href="https://en.wikipedia.org/wiki/BMP_file_format"/>
        private static void SaveBmp(string filePath, int width, int height, byte[] pixelData) {
            // 4 字节对齐位数为 (4 - width*3 % 4) % 4，因为是 24 位 BMP 图片，所以是 width*3
            int padding = (4 - (width * 3) % 4) % 4;
            // Total padding bytes across all rows. Width 5 means 15-byte rows and padding 1, so a
            // height of 4 adds 4 bytes.
            int fileSize = padding * height;

            // 文件头
            byte[] bmpFileHeader = new byte[14];
            // 指示是 Bmp 文件（1，2 字节）  
            bmpFileHeader[0] = 0x42; // (B) [1 字节]
            bmpFileHeader[1] = 0x4D; // (M) [1 字节]
            // 整个文件大小
            BitConverter.GetBytes(54 + pixelData.Length + fileSize).CopyTo(bmpFileHeader, 2);
            // 偏移量
            bmpFileHeader[10] = 0x36;

            // 信息头（40 字节）
            byte[] bmpInfoHeader = new byte[40];
            // 信息头大小 （40 字节）
            BitConverter.GetBytes(40).CopyTo(bmpInfoHeader, 0);
            // 图像大小
            BitConverter.GetBytes(width).CopyTo(bmpInfoHeader, 4);
            // A positive height tells readers that the rows are stored bottom-up.
            BitConverter.GetBytes(height).CopyTo(bmpInfoHeader, 8);
            // 标识位数  
            BitConverter.GetBytes((short) 1).CopyTo(bmpInfoHeader, 12);
            // One colour plane at 24 bits per pixel, matching the three bytes per cell.
            BitConverter.GetBytes((short) 24).CopyTo(bmpInfoHeader, 14);
            // 压缩方式（不压缩）
            BitConverter.GetBytes(0).CopyTo(bmpInfoHeader, 16);
            // 图像数据大小
            BitConverter.GetBytes(pixelData.Length + fileSize).CopyTo(bmpInfoHeader, 20);

            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
                fs.Write(bmpFileHeader, 0, bmpFileHeader.Length);
                fs.Write(bmpInfoHeader, 0, bmpInfoHeader.Length);

                // BMP 图像的存储方式是 从下往上，从左往右的
                int stride = width * 3;
                // Rows are written starting from the last one, so grid row 0 lands at the top of
                // the picture. Each row is followed by its padding zeros.
                for (int i = height - 1; i >= 0; i--) {
                    fs.Write(pixelData, i * stride, stride);
                    for (int j = 0; j < padding; j++) {
                        fs.WriteByte(0);
                    }
                }

                fs.Close();
            }
        }
    }
}
