/*
 * Numeric helpers: tolerance constants, Gaussian density and random sampling, quaternion and
 * Euler-angle conversions, and planar angle arithmetic in radians. Most angle helpers treat an
 * angle as a unit complex number or a quaternion, so inputs that differ by whole turns still
 * compare and subtract correctly. NormalizeRadian then folds results into roughly −π..π. Two
 * tolerance styles coexist: IsEqualDistance and GreaterOrEqualDistance use an absolute 0.001,
 * while NearlyEqual uses a relative error. The random helpers share one private Random.
 */
using System;
using System.Numerics;

namespace Norvilin.Robobase
{
    public static class MathExtend
    {
        public const double DistanceEpsilon = 0.001;
        public const double AngleEpsilon = 0.001;
        /// <summary>
        /// Equals 1e−6; IsAngleInRange and DirectionSlerp reuse it as a radian tolerance, not as a
        /// squared distance.
        /// </summary>
        public const double DistanceEpsilonSquared = DistanceEpsilon * DistanceEpsilon;

        /// <summary>
        /// 圆周率乘以2,等价于360度的弧度表示
        /// </summary>
        public const double PIx2 = Math.PI * 2;

        /// <summary>
        /// Multiply radians by Rad2Deg to get degrees (π → 180); Deg2Rad is its inverse, π/180 ≈
        /// 0.01745.
        /// </summary>
        public const double Rad2Deg = 180.0 / Math.PI;
        public const double Deg2Rad = 1 / Rad2Deg;

        /// <summary>
        /// Used by NextGaussian, GetRandomInRange and RandomSign; the public random field is a
        /// separate instance that none of these use.
        /// </summary>
        static readonly Random rnd = new Random();

        public static readonly Random random = new Random();


        /// <summary>
        ///     Checks if two vectors are equal with deviation 0.01.
        /// </summary>
        /// <param name="a">First vector</param>
        /// <param name="b">Second vector</param>
        /// <returns>The result of the comparison.</returns>
        public static bool ApproximateEqual(this Vector3 a, Vector3 b)
        {
            // Comparing the squared distance against 0.0001 avoids a square root. For example,
            // (0,0,0) and (0.009,0,0) give 0.000081 and count as equal.
            return Vector3.DistanceSquared(a, b) < 0.0001;
        }

        /// <summary>
        /// NaN fails both comparisons and is returned as is. With min &gt; max the first test wins,
        /// so Clamp(3, 5, 1) returns 5.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }

            return value;
        }

        /// <summary>
        ///     Returns the value of the Gaussian probability density function at x.
        /// </summary>
        /// <param name="x">Value on X axis</param>
        /// <param name="mean">Mean number</param>
        /// <param name="stdDev">Standard deviation</param>
        public static double GuassianPDF(double x, double mean, double stdDev)
        {
            // For x = mean and σ = 1 the result is 1/√(2π) ≈ 0.3989; a zero stdDev yields NaN
            // rather than throwing.
            var mult = 1.0 / (stdDev * Math.Sqrt(PIx2));
            var pow = -(Math.Pow(x - mean, 2) / (2.0 * Math.Pow(stdDev, 2)));
            return mult * Math.Exp(pow);
        }

        /// <summary>
        ///     Returns an approximation of the standard normal cumulative distribution function value, from 0 to 1.
        /// </summary>
        /// <param name="x">Value on X axis</param>
        public static double StandardGuassianCDF(double x)
        {
            // At x = 0, φ(0) ≈ 0.3989 over a denominator of ≈ 0.7979 gives 0.5; the denominator
            // vanishes near x ≈ −1.14.
            var tempRes = 0.7 * x + Math.Sqrt(2.0 / Math.PI);
            return 1 - GuassianPDF(x, 0, 1) / tempRes;
        }

        /// <summary>
        ///     Convert quaternion to euler angles equivalent.
        /// </summary>
        /// <param name="quaternion">Quaternion to convert.</param>
        public static Vector3 ToEulerAnglesYXZ(Quaternion quaternion)
        {
            var heading = (float) Math.Atan2(2.0 * (quaternion.W * quaternion.Y + quaternion.Z * quaternion.X),
                1.0 - 2.0 * (quaternion.X * quaternion.X + quaternion.Y * quaternion.Y));

            var sin = 2.0 * (quaternion.W * quaternion.X - quaternion.Y * quaternion.Z);
            float attitude;
            // Rounding can push the sine term slightly past ±1, where Asin returns NaN; clamping
            // to ±π/2 keeps attitude defined when facing straight up or down.
            if (Math.Abs(sin) >= 1)
            {
                attitude = (float) (Math.PI / 2 * Math.Sign(sin));
            }
            else
            {
                attitude = (float) Math.Asin(sin);
            }

            var bank = (float) Math.Atan2(2.0 * (quaternion.W * quaternion.Z + quaternion.X * quaternion.Y),
                1.0 - 2.0 * (quaternion.Z * quaternion.Z + quaternion.X * quaternion.X));

            // Attitude goes in X, heading in Y and bank in Z, the same layout EulerAnglesEqual
            // reads (Y as yaw, X as pitch, Z as roll).
            return new Vector3(attitude, heading, bank);
        }

        public static bool EulerAnglesEqual(Vector3 angle1, Vector3 angle2)
        {
            // Comparing the resulting rotations instead of raw numbers makes triples that differ
            // by full turns, or describe the same orientation, compare equal.
            var q1 = Quaternion.CreateFromYawPitchRoll(angle1.Y, angle1.X, angle1.Z);
            var q2 = Quaternion.CreateFromYawPitchRoll(angle2.Y, angle2.X, angle2.Z);
            return AreQuaternionsEqual(q1, q2);
        }

        public static bool AngleEqual(double angle1, double angle2)
        {
            // Only X is set, so both angles become pitch rotations about one axis and 0 equals 2π.
            // With the 1e−6 dot tolerance, angles match when they differ by less than about 0.0028
            // rad.
            var v1 = Vector3.Zero;
            var v2 = Vector3.Zero;
            v1.X = (float) angle1;
            v2.X = (float) angle2;
            return EulerAnglesEqual(v1, v2);
        }

        public static bool AreQuaternionsEqual(Quaternion a, Quaternion b)
        {
            // For unit quaternions |dot| is the cosine of half the angle between the rotations;
            // the absolute value treats q and −q, which encode one rotation, as equal.
            return Math.Abs(Quaternion.Dot(a, b)) > 1.0f - 1E-6f;
        }

        /// <summary>
        /// Builds (axis·sin(θ/2), cos(θ/2)). The axis is not normalised, so only a unit axis gives
        /// a unit quaternion; axis (0,0,1) with θ = π gives about (0,0,1,0).
        /// </summary>
        public static Quaternion CreateQuaternionFromAxisAngle(Vector3 axis, double angle)
        {
            var halfAngle = angle / 2.0f;
            var s = Math.Sin(halfAngle);
            var c = Math.Cos(halfAngle);
            Quaternion q;
            q.X = (float) (axis.X * s);
            q.Y = (float) (axis.Y * s);
            q.Z = (float) (axis.Z * s);
            q.W = (float) c;
            return q;
        }

        public static Vector3 CreateVector3(double x, double y, double z)
        {
            return new Vector3((float) x, (float) y, (float) z);
        }

        /// <summary>
        /// Traced with a single non-zero angle, roll yields a rotation about X, pitch about Y and
        /// yaw about Z. Each half angle is cast to float before Sin and Cos.
        /// </summary>
        public static Quaternion CreateQuaternionFromRollPitchYaw(double roll, double pitch, double yaw)
        {
            // Roll first, about axis the object is facing, then
            // pitch upward, then yaw to face into the new heading
            var halfYaw = yaw * 0.5;
            var c2 = Math.Sin((float) halfYaw);
            var c1 = Math.Cos((float) halfYaw);

            var halfRoll = roll * 0.5;
            var b2 = Math.Sin((float) halfRoll);
            var b1 = Math.Cos((float) halfRoll);

            var halfPitch = pitch * 0.5f;
            var a2 = Math.Sin((float) halfPitch);
            var a1 = Math.Cos((float) halfPitch);


            Quaternion q;
            q.X = (float) (a1 * b2 * c1 + a2 * b1 * c2);
            q.Y = (float) (a2 * b1 * c1 - a1 * b2 * c2);
            q.Z = (float) (a1 * b1 * c2 - a2 * b2 * c1);
            q.W = (float) (a1 * b1 * c1 + a2 * b2 * c2);
            return q;
        }

        /// <summary>
        ///     Returns normal distributed random with desired center and standart deviation values.
        ///     https://en.wikipedia.org/wiki/Box%E2%80%93Muller_transform
        /// </summary>
        /// <param name="center">Distibution center value.</param>
        /// <param name="sigma">Standard deviation value of that distribution values.</param>
        public static double NextGaussian(double center, double sigma)
        {
            // Subtracting from 1 moves NextDouble's [0,1) to (0,1], so Log(u1) never receives 0.
            var u1 = 1.0 - rnd.NextDouble(); //uniform(0,1] random doubles
            var u2 = 1.0 - rnd.NextDouble();
            var randStdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(PIx2 * u2); //random normal(0,1)

            return center + sigma * randStdNormal;
        }

        public static double GetRandomInRange(double minValue, double maxValue)
        {
            // Maps [0,1) onto [minValue, maxValue): with bounds 2 and 5, a draw of 0.5 gives 3.5.
            // Swapped bounds give a value in (maxValue, minValue].
            return rnd.NextDouble() * (maxValue - minValue) + minValue;
        }

        public static int RandomSign()
        {
            // Next(2) yields 0 or 1 with equal chance; 1 maps to −1 and 0 to +1.
            return rnd.Next(2) != 0 ? -1 : 1;
        }

        public static double DirectionLerp(double angle1, double angle2, double t)
        {
            // DirectionDelta is a plain subtraction, so NormalizeRadian turns it into the shortest
            // signed turn. From 3.0 to −3.0, the raw −6.0 becomes about 0.283, and t = 0.5 gives
            // about 3.14, passing through π rather than 0.
            var delta = NormalizeRadian(DirectionDelta(angle1, angle2));
            return NormalizeRadian(angle1 + delta * t);
        }

        public static Pose3D[] GenerateCirclePath(Pose3D center, float radius, int pointCount)
        {
            // A zero count returns an empty array because the loop never runs; a negative count
            // throws at allocation.
            var shape = new Pose3D[pointCount];

            var constAngle = (float) (PIx2 / pointCount);

            var pitch = 0f;
            var roll = 0f;
            for (var i = 0; i < pointCount; i++)
            {
                // x uses Sin and y uses Cos, so the first point lies at +Y from the centre and the
                // points proceed toward +X. For 4 points of radius 1 at the origin: (0,1), (1,0),
                // (0,−1), (−1,0). Each pose keeps the centre's Z, zero pitch and roll, and
                // −currentAngle last.
                var currentAngle = i * constAngle;
                var x = center.Position.X + radius * (float) Math.Sin(currentAngle);
                var y = center.Position.Y + radius * (float) Math.Cos(currentAngle);
                var z = center.Position.Z;
                shape[i] = new Pose3D(x, y, z, pitch, roll, -currentAngle);
            }

            return shape;
        }

        public static double AngleDifference(double angle1, double angle2)
        {
            // e^(i·angle2) times the conjugate of e^(i·angle1) is e^(i·(angle2−angle1)), so Atan2
            // reads back the signed shortest difference whatever turns the inputs carry. From 6.1
            // to 0.1 this gives about 0.283, not −6.0.
            var z1 = Complex.FromPolarCoordinates(1, angle2);
            var z2 = Complex.Conjugate(Complex.FromPolarCoordinates(1, angle1));
            var z3 = z1 * z2;

            return NormalizeRadian(Math.Atan2(z3.Imaginary, z3.Real));
        }

        /// <summary>
        ///     Verify angle is within the angle range.
        /// </summary>
        /// <param name="startRad">Angle range start angle</param>
        /// <param name="radRange">Angle range</param>
        /// <param name="verifyRad">Angle to be verified</param>
        /// <returns>Whether the angle is within the angle range.</returns>
        public static bool IsAngleInRange(double startRad, double radRange, double verifyRad)
        {
            // A positive range measures diff in the increasing direction as [0, 2π); a zero or
            // negative range measures it as (−2π, 0]. With start 0 and range π/2, verify π/4 is
            // inside, while −π/4 becomes 7π/4 and is outside.
            var clockWise = radRange > 0;
            var diff = ClockAngleDiff(startRad, verifyRad, clockWise);
            // Endpoints are accepted with tolerance 1e−6: against 0 via NearlyEqual's absolute
            // branch, against radRange by relative error.
            if (NearlyEqual(0, diff, DistanceEpsilonSquared) || NearlyEqual(radRange, diff, DistanceEpsilonSquared))
                return true; //Equals startRad or endRad
            return Math.Abs(diff) < Math.Abs(radRange);
        }

        public static double ClockAngleDiff(double from, double to, bool isClockWise)
        {
            var z1 = Complex.FromPolarCoordinates(1, to);
            var z2 = Complex.Conjugate(Complex.FromPolarCoordinates(1, from));
            var z3 = z1 * z2;

            // Atan2 gives (−π, π]; the shifts below make isClockWise true yield [0, 2π) and false
            // yield (−2π, 0]. For example, from 0 to −π/2 with true gives 3π/2.
            var rad = Math.Atan2(z3.Imaginary, z3.Real);
            if (isClockWise && rad < 0)
            {
                rad += PIx2;
            }
            else if (isClockWise == false && rad > 0)
            {
                rad -= PIx2;
            }

            return rad;
        }

        /// <summary>
        ///     Normalize angle from -PI to PI.
        /// </summary>
        /// <param name="angle">Angle in radian.</param>
        public static double NormalizeRadian(double angle)
        {
            var newAngle = 0.0;

            // Shifting by π around the remainder, with % keeping the dividend's sign, puts
            // non-negative inputs in [−π, π) and negative ones in (−π, π]. For example, 3π/2 →
            // −π/2, −3π/2 → π/2 and π → −π.
            if (angle >= 0)
            {
                newAngle = (angle + Math.PI) % PIx2 - Math.PI;
            }
            else
            {
                newAngle = (angle - Math.PI) % PIx2 + Math.PI;
            }

            return newAngle;
        }

        public static double DirectionDelta(double angle1, double angle2)
        {
            return angle2 - angle1;
        }

        public static double DirectionSlerp(double angle1, double angle2, double t)
        {
            var diff = NormalizeRadian(angle2 - angle1);
            // Nearly equal directions return early because the weights below divide by the sine of
            // the angle between them, which is zero there.
            if (Math.Abs(diff) < DistanceEpsilonSquared)
                return angle1;

            var a = Complex.FromPolarCoordinates(1, angle1);
            var b = Complex.FromPolarCoordinates(1, angle2);

            // For unit vectors the dot is the cosine of the angle between them, so Acos gives it
            // in [0, π]. The sin-ratio weights then blend along the shorter arc.
            var dotProduct = a.Real * b.Real + a.Imaginary * b.Imaginary;
            var product = Math.Acos(dotProduct);

            var sinDiff = Math.Sin(product);
            var firstScaling = Math.Sin((1 - t) * product) / sinDiff;
            var secondScaling = Math.Sin(t * product) / sinDiff;

            var z = firstScaling * a + secondScaling * b;

            return NormalizeRadian(Math.Atan2(z.Imaginary, z.Real));
        }


        /// <summary>
        ///     判断多个角度是否相等
        /// </summary>
        /// <param name="angle1">角度</param>
        /// <param name="angle2">角度</param>
        /// <param name="tolerance">容差</param>
        public static bool IsEqualAngle(double angle1, double angle2, double tolerance)
        {
            // Uses the wrap-aware difference, so 0 and 6.283 differ by about 0.0002.
            return Math.Abs(AngleDifference(angle1, angle2)) < tolerance;
        }


        /// <summary>
        ///     判断距离是否相等
        /// </summary>
        public static bool IsEqualDistance(double distance1, double distance2)
        {
            return Math.Abs(distance1 - distance2) < DistanceEpsilon;
        }


        /// <summary>
        ///     distance1>=distance2
        /// </summary>
        public static bool GreaterOrEqualDistance(double distance1, double distance2)
        {
            // Values up to 0.001 below count as equal: 0.9995 against 1.0 gives −0.0005 > −0.001,
            // so true.
            return distance1 - distance2 > -DistanceEpsilon;
        }

        /// <summary>
        ///     将角度转换为[0，2π)之间的值（弧度制）
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            // % keeps the dividend's sign, so negatives land in (−2π, 0] and the add moves them
            // into [0, 2π); −1 becomes about 5.283.
            angle %= PIx2;
            if (angle < 0)
            {
                angle += PIx2;
            }

            return angle;
        }

        /// <summary>
        ///     将角度转换到[-π，π]之间（弧度制）
        /// </summary>
        public static double MapToNegativePiToPi(double angle)
        {
            angle = NormalizeAngle(angle);

            // The upper half folds down by one turn, so π maps to −π.
            if (angle >= Math.PI)
            {
                angle -= PIx2;
            }

            return angle;
        }


        /// <summary>
        /// Uses the absolute difference when either side is zero, otherwise the difference relative
        /// to |a|+|b|. For example, 1000 and 1000.001 give 0.001/2000.001 ≈ 5e−7, under 1e−6. NaN
        /// inputs fail every test and return false.
        /// </summary>
        public static bool NearlyEqual(double a, double b, double epsilon)
        {
            double absA = Math.Abs(a);
            double absB = Math.Abs(b);
            double diff = Math.Abs(a - b);

            if (a == b)
            {
                // shortcut, handles infinities
                return true;
            }

            if (a == 0 || b == 0 || diff < double.Epsilon)
            {
                // a or b is zero or both are extremely close to it
                // relative error is less meaningful here
                return diff < epsilon;
            }

            var relativeError = diff / (absA + absB);
            return relativeError < epsilon;
        }
    }
}
