/*
 * Unit tests for the geometry library: 2D and 3D pose moves, rotations, angle wrapping and
 * interpolation, path generation, projection and resampling, grid map indexing and bitmap export,
 * and particle sampling. Each test builds small values by hand and compares the results to three
 * decimal places through the Near and At helpers, so the expected numbers can be worked out from
 * the inputs. Several checks also round-trip values through the binary serializer to show those
 * types survive it with every field equal.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Protocol;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    public class GeometryTests
    {
        private const double HalfPi = Math.PI / 2;

        /// <summary>
        /// Compares to three decimal places, so every expected value in this class may differ from
        /// the computed one by rounding at the third decimal.
        /// </summary>
        private static void Near(double expected, double actual) => Assert.Equal(expected, actual, 3);

        private static void At(Pose3D pose, double x, double y, double z)
        {
            Near(x, pose.Position.X);
            Near(y, pose.Position.Y);
            Near(z, pose.Position.Z);
        }

        [Fact]
        public void J18_PosesMoveRotateInterpolateAndConvert()
        {
            Assert.Equal(new Pose2D(2, 3, 0.5), new Pose2D(1, 2, 0.5).Move(1, 1));
            Assert.Equal(new Pose2D(0, 2, HalfPi), new Pose2D(0, 0, HalfPi).MoveForward(2));
            // Rotating π by π/2 gives 3π/2, which the expected result shows wrapped to -π/2, so
            // Rotate keeps the direction in the signed range.
            Assert.Equal(new Pose2D(1, 1, -HalfPi), new Pose2D(1, 1, Math.PI).Rotate(HalfPi));
            Near(-HalfPi, new Pose2D(0, 0, 3 * HalfPi).Direction);
            // Halfway between (0,0,0) and (2,0,π/2) both position and direction are halved, giving
            // (1,0,π/4); Slerp is expected to agree here.
            Assert.Equal(new Pose2D(1, 0, Math.PI / 4), Pose2D.Lerp(Pose2D.Zero, new Pose2D(2, 0, HalfPi), 0.5f));
            Assert.Equal(new Pose2D(1, 0, Math.PI / 4), Pose2D.Slerp(Pose2D.Zero, new Pose2D(2, 0, HalfPi), 0.5f));
            // 3.1 and -3.1 lie on either side of the ±π seam; a plain average would give 0, but
            // the expected magnitude π shows the interpolation goes the short way across the seam.
            Near(Math.PI, Math.Abs(MathExtend.DirectionLerp(3.1, -3.1, 0.5)));
            Assert.True(MathExtend.NearlyEqual(0, 1e-9, 1e-6));
            Near(5, new Pose2D(3, 4, 0).DistanceTo(Pose2D.Zero));
            Near(-HalfPi, new Pose2D(0, 0, Math.PI).DirectionAngleTo(new Pose2D(0, 0, HalfPi)));
            // 1·(-2) − 0·0 = -2, the planar cross product of the two positions.
            Near(-2, Pose2D.CrossProduct(new Pose2D(1, 0, 0), new Pose2D(0, -2, 0)));

            var pose = new Pose3D(1, 2, 3, 0, 0, HalfPi);
            Near(HalfPi, pose.EulerAngles().Z);
            // With a yaw of π/2 the forward axis is +Y, so moving forward 2 from (1,2,3) lands at
            // (1,4,3).
            At(pose.MoveForward(2), 1, 4, 3);
            // The offset (0,1,0) is applied in the pose's own frame: local +Y turned by π/2 points
            // along world -X, so x drops from 1 to 0.
            At(pose.Move(new Vector3(0, 1, 0)), 0, 2, 3);
            Near(Math.PI, MathExtend.NormalizeAngle(new Pose3D().RotateByZ(Math.PI).EulerAngles().Z));
            Assert.Equal(new Pose2D(1, 2, HalfPi), pose.ToPose2D());
            // Converting to 2D drops z, so the round trip has to supply z = 3 again to get back
            // the original pose.
            Assert.Equal(pose, pose.ToPose2D().ToPose3D(3, 0, 0));
            At(Pose3D.Lerp(new Pose3D(), pose, 0.5), 0.5, 1, 1.5);
            Assert.Equal(Pose3D.Lerp(new Pose3D(), pose, 1), pose);
            Assert.Equal(pose, Serializer.BinrarySerializeObject(pose).BinraryDeserializeObject<Pose3D>());
            Assert.Equal(new Pose2D(1, 2, 3), Serializer.BinrarySerializeObject(new Pose2D(1, 2, 3)).BinraryDeserializeObject<Pose2D>());
            Assert.True(MathExtend.AngleEqual(0.5, 0.5 + MathExtend.PIx2));
            Assert.True(Radian.IsValidate(3, out _));
            // 3 is accepted but π itself is rejected, and the rejection comes with a message.
            Assert.False(Radian.IsValidate(Math.PI, out var message));
            Assert.NotNull(message);
            Assert.Equal("1.50", ((Radian)1.5).ToString());
            Assert.Equal(new Point2D(4, 6), (new Point2D(1, 2) + new Point2D(1, 1)) * 2);
            Near(5, new Point2D(3, 4).L2Norm());
        }

        [Fact]
        public void GreaterOrEqualDistanceHoldsWithinTheTolerance()
        {
            Assert.True(MathExtend.GreaterOrEqualDistance(1, 1));
            // 1.0005 against 1 still counts as greater or equal while 1.01 does not, so the
            // tolerance lies between 0.0005 and 0.01.
            Assert.True(MathExtend.GreaterOrEqualDistance(1, 1.0005));
            Assert.True(MathExtend.GreaterOrEqualDistance(2, 1));
            Assert.False(MathExtend.GreaterOrEqualDistance(1, 1.01));
        }

        [Fact]
        public void J19_PathsHaveTheirLengthsAndProjectAndResample()
        {
            // 11 points over 10 units gives a spacing of 1 along +X, ending at (10,0,0).
            var line = PathKit.GenerateLinePath(new Pose3D(), 10, 11);
            Assert.Equal(11, line.Length);
            Near(10, PathKit.GetTotalDistance(line));
            At(line.Last(), 10, 0, 0);
            var random = PathKit.GenerateRandomPath(new Pose3D(), 10, 6);
            Assert.Equal(6, random.Length);
            // The random path of 6 points is still expected to total exactly the requested length
            // of 10.
            Near(10, PathKit.GetTotalDistance(random));
            Near(0, PathKit.GetTotalDistance(new Pose3D[0]));
            var circle = MathExtend.GenerateCirclePath(new Pose3D(1, 1, 0, 0, 0, 0), 2, 8);
            Assert.All(circle, x => Near(2, Vector3.Distance(x.Position, new Vector3(1, 1, 0))));

            var path2D = PathKit2D.GenerateCircularPath(Pose2D.Zero, 1, 8);
            Assert.Equal(8, path2D.Length);
            // Skip(1) zipped with the path pairs each point with its predecessor, 7 pairs for 8
            // points. The expected spacing is the arc length 2π/8 ≈ 0.785 rather than the chord
            // 2·sin(π/8) ≈ 0.765, and the two differ within three decimals.
            Assert.All(path2D.Skip(1).Zip(path2D, (b, a) => a.DistanceTo(b)), x => Near(2 * Math.PI / 8, x));
            Assert.All(PathKit2D.GenerateCenterCirclePath(new Pose2D(1, 1, 0), 2, 5), x => Near(2, x.DistanceTo(new Pose2D(1, 1, 0))));
            Near(4, PathKit2D.GenerateLinePath(Pose2D.Zero, 4, 3).Last().Position.X);
            Assert.Equal(7, PathKit2D.GenerateRandomPath(Pose2D.Zero, 4, 7).Length);

            var path = new[] { new Pose3D(0, 0, 0, 0, 0, 0), new Pose3D(0, 1, 0, 0, 0, 0), new Pose3D(0, 2, 0, 0, 0, 0), new Pose3D(0, 3, 0, 0, 0, 0) };
            // (0,2.5) lies on the segment from y=2 to y=3, while the same y half a unit to the
            // side is not in the path.
            Assert.True(PathKit.InPath(path, new Pose3D(0, 2.5, 0, 0, 0, 0)));
            Assert.False(PathKit.InPath(path, new Pose3D(0.5, 2.5, 0, 0, 0, 0)));
            // Unlike InPath, Project reports onPath for a point half a unit off the path because
            // its foot (0,1.5) falls inside a segment; a point past the end, as below, is clamped
            // to the last pose and reported off the path.
            var (onPath, projected) = PathKit.Project(path, new Pose3D(0.5, 1.5, 0, 0, 0, 0));
            Assert.True(onPath);
            At(projected, 0, 1.5, 0);
            (onPath, projected) = PathKit.Project(path, new Pose3D(0, 4, 0, 0, 0, 0));
            Assert.False(onPath);
            At(projected, 0, 3, 0);

            // The pose at y=2 is left out, so resampling at 0.5 must also fill the gap from 1 to
            // 3, giving the seven y values listed.
            var resampled = PathKit.Lerp(new[] { path[0], path[1], path[3] }, 0.5);
            Assert.Equal(new[] { 0, 0.5, 1, 1.5, 2, 2.5, 3 }, resampled.Select(x => Math.Round(x.Position.Y, 3)));
        }

        [Fact]
        public void J20_GridMapsCloneConvertAndExportBmp()
        {
            var map = new GridMap2D(10, 6, 0.3);
            // 10/0.3 ≈ 33.3 is rounded up to 34 cells, while 6/0.3 gives exactly 20.
            Assert.Equal(34, map.GridWidth);
            Assert.Equal(20, map.GridHeight);
            map[3, 4] = 0.5;
            map[new GridCell(1.4, 2.6)] = 0.25;
            var clone = map.Clone();
            Assert.Equal((map.GridWidth, map.GridHeight, map.Resolution), (clone.GridWidth, clone.GridHeight, clone.Resolution));
            Assert.Equal(map.GridData, clone.GridData);
            Assert.Equal(0.25, clone[new Point2D(1, 3)]);
            // Reads outside the grid give NaN; a first index of 20 is already out of range, so the
            // first index runs over the 20 rows of GridHeight.
            Assert.True(double.IsNaN(map[-1, 0]));
            Assert.True(double.IsNaN(map[20, 0]));
            // A second index of 34 equals GridWidth, so this write is dropped and only the two
            // earlier writes leave non-zero cells.
            map[0, 34] = 1;
            Assert.Equal(2, map.GridData.Count(x => x != 0));

            var grid = map.LocalToGrid(new Vector2(1.5f, -3));
            // Each grid coordinate is an offset minus the local coordinate over the 0.3
            // resolution: 1.5/0.3 = 5 and -3/0.3 = -10. GridToLocal must invert this exactly.
            Near(9.5 - 5, grid.X);
            Near(16.5 + 10, grid.Y);
            Assert.Equal(new Vector2(1.5f, -3), map.GridToLocal(grid));
            map.FillFullGrid(1);
            Assert.All(map.GridData, x => Assert.Equal(1, x));

            var small = new GridMap2D(5, 4, 1);
            small[0, 0] = 1;
            var file = Path.GetTempFileName();
            Assert.True(small.SaveToBmp(file));
            var bmp = File.ReadAllBytes(file);
            // A 5-pixel row of 24-bit colour takes 15 bytes and is padded to 16, as the BMP format
            // requires; 4 rows plus the 54-byte header give the file length.
            Assert.Equal(54 + 16 * 4, bmp.Length);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
            Assert.Equal(bmp.Length, BitConverter.ToInt32(bmp, 2));
            Assert.Equal(54, BitConverter.ToInt32(bmp, 10));
            Assert.Equal(new[] { 5, 4 }, new[] { BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22) });
            Assert.Equal(24, BitConverter.ToInt16(bmp, 28));
            // BMP rows are stored bottom up, so the fourth stored row holds cell row 0: its first
            // pixel, the cell set to 1, is black, and the next pixel begins with 255.
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, bmp.Skip(54 + 3 * 16).Take(4));
            // Byte 14 is the last colour byte of the fifth pixel in the first stored row, and byte
            // 15 is row padding, which stays 0.
            Assert.Equal(new byte[] { 255, 0 }, bmp.Skip(54 + 14).Take(2));
            // The temp file is used as a directory here, so the path cannot be created and
            // SaveToBmp reports false instead of throwing.
            Assert.False(small.SaveToBmp(Path.Combine(file, "no-dir", "x.bmp")));
        }

        [Fact]
        public void J21_ParticlesSampleAroundTheirCentreAndSerialize()
        {
            var center = new Pose2D(1, 2, 0.5);
            // 400 samples keep the averages within the checked decimal places of the centre
            // despite the random spread.
            var samples = Enumerable.Range(0, 400).Select(_ => Particle2D.GetRandomParticle(center, 0.1f, 0.01f, 0.3)).ToList();
            Assert.All(samples, x => Assert.Equal(0.3, x.Weight));
            Assert.Equal(1, samples.Average(x => x.Pose.Position.X), 1);
            Assert.Equal(2, samples.Average(x => x.Pose.Position.Y), 1);
            Assert.Equal(0.5, samples.Average(x => x.Pose.Direction), 2);
            // The X spread must be at least 0.1, which shows noise is really applied, but stay
            // below 1.
            Assert.InRange(samples.Max(x => x.Pose.Position.X) - samples.Min(x => x.Pose.Position.X), 0.1, 1);

            var a = new Particle2D(0, 0, 0, 1);
            var b = new Particle2D(3, 4, HalfPi, 1);
            Near(5, a.DistanceToParticle(b));
            Near(HalfPi, a.DirectionAngleToParticle(b));
            Assert.Equal(b, Serializer.BinrarySerializeObject(b).BinraryDeserializeObject<Particle2D>());
            // Only the weight differs, so equality takes the weight into account.
            Assert.NotEqual(new Particle2D(3, 4, HalfPi, 2), b);
            var particle = new Particle(new Pose3D(1, 2, 3, 0, 0, 1), 0.7);
            Assert.Equal(particle, Serializer.BinrarySerializeObject(particle).BinraryDeserializeObject<Particle>());
        }
    }
}
