/*
 * Offers extension methods for basic statistics on double lists and arrays: mean, variance,
 * standard deviation, element-wise add and subtract, and rolling mean and standard deviation. The
 * range overloads work over the half-open index range [start, end). StandardDeviation combines
 * Mean and Variance. The rolling methods take each window as a fresh list and run
 * StandardDeviation or Average on it. Every add and subtract method returns a new collection and
 * leaves its inputs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace EvriTia
{
    public static class Statistical
    {
        public static double Mean(this List<double> values)
        {
            // An empty list gives 0 here; the range overload with start equal to end gives NaN
            // (0/0).
            if (values.Count == 0)
                return 0;
            else 
                return Mean(values, 0, values.Count);
        }

        public static double Mean(this List<double> values, int start, int end)
        {
            double s = 0;
            for (int i = start; i < end; i++)
                s += values[i];
            return s / (end - start);

        }

        public static double Variance(this List<double> values)
        {
            // An empty list gives NaN: Mean returns 0, the sum is 0 and count is 0.
            return Variance(values, Mean(values), 0, values.Count);
        }

        public static double Variance(this List<double> values, double mean)
        {
            return Variance(values, mean, 0, values.Count);
        }

        public static double Variance(this List<double> values, double mean, int start, int end)
        {
            double s = 0;
            for (int i = start; i < end; i++) 
                s += Math.Pow((values[i] - mean),2);
            // The divisor is the range length, less one only when start is above 0. For {1,2,3}
            // over the whole list: mean 2, sum of squares 2, divisor 3, result 2/3. Over [1,3):
            // mean 2.5, sum 0.5, divisor 2 - 1 = 1, result 0.5.
            int count = end - start;
            if (start > 0)
                count--;
            return s / count;
        }

        public static double StandardDeviation(this List<double> values)
        {
            // Returns 0 for an empty list instead of the NaN the range path would give.
            if (values.Count == 0)
                return 0;
            else
                return StandardDeviation(values, 0, values.Count);
        }

        public static double StandardDeviation(this List<double> values, int start, int end)
        {
            var mean = Mean(values, start, end);
            return Math.Sqrt(Variance(values, mean, start, end));

        }


        #region "double List & Array"
        /// <summary>
        /// Adds the scalar to each element of a new list: {1,2} with 3 gives {4,5}.
        /// </summary>
        public static List<double> AddValue(this List<double> values, double value)
        {
            List<double> value_per = new List<double>();
            for (int i=0; i < values.Count(); i++)
                value_per.Add(values[i] + value);
            return value_per;
        }

        /// <summary>
        /// Add a list to the actual one
        /// </summary>
        /// <param name="values">Actual list</param>
        /// <param name="value">List to add, of the same length</param>
        /// <returns>A new list with the element-wise sums</returns>
        public static List<double> AddList(this List<double> values, List<double> value)
        {
            if (values.Count != value.Count)
                throw new ArgumentException("List must have same Length");

            List<double> value_per = new List<double>();
            for (int i = 0; i < values.Count(); i++)
                value_per.Add(values[i] + value[i]);
            return value_per;
        }

        /// <summary>
        /// Subtract a list to the actual one
        /// </summary>
        public static List<double> SubtractList(this List<double> values, List<double> value)
        {
            // Negates the second list, then reuses AddList, which throws on a length mismatch.
            List<double> value_per = value.Select(x => -x).ToList();
            return AddList(values, value_per);
        }

        public static List<double> SubtractValue(this List<double> values, double value)
        {
            return AddValue(values, -value);
        }

        /// <summary>
        /// Calculate Rolling Mean for a period
        /// </summary>
        /// <param name="values"></param>
        /// <param name="period">how many value to consider for the mean</param>
        public static List<double> RollingMean(this List<double> values, int period)
        {
            // Yields Count - period + 1 window means: {1,2,3,4} with period 2 gives {1.5, 2.5,
            // 3.5}. A period of Count + 1 gives an empty list, a larger one makes Enumerable.Range
            // throw for a negative count, and period 0 makes Average throw on the empty windows.
            return Enumerable.Range(0, values.Count - period + 1)
                .Select(n => values.Skip(n).Take(period).Average())
                .ToList();
        }

        public static double[] AddArray(this double[] values, double[] value)
        {
            if (values.Length != value.Length)
                throw new ArgumentException("List must have same Length");

            // Works on a clone, so the caller's array is not changed.
            double[] value_per = (double[])values.Clone();
            for (int i = 0; i < values.Count(); i++)
                value_per[i] += value[i];
            return value_per;
        }


        public static double[] SubtractArray(this double[] values, double[] value)
        {
            double[] value_per = value.Select(x => -x).ToArray();
            return AddArray(values, value_per);
        }

        /// <summary>
        /// Calculate Rolling Mean for a period
        /// </summary>
        /// <param name="values"></param>
        /// <param name="period">how many value to consider for the mean</param>
        public static double[] RollingMean(this double[] values, int period)
        {
            return Enumerable.Range(0, values.Length - period + 1)
                .Select(n => values.Skip(n).Take(period).Average())
                .ToArray();
        }

        public static double[] RollingStdDev(this double[] values, int period)
        {
            return Enumerable.Range(0, values.Length - period + 1)
                .Select(n => values.Skip(n).Take(period).ToList().StandardDeviation())
                .ToArray();
        }

        public static List<double> RollingStdDev(this List<double> values, int period)
        {
            return Enumerable.Range(0, values.Count - period + 1)
                .Select(n => values.Skip(n).Take(period).ToList().StandardDeviation())
                .ToList();
        }

        #endregion

    }
}
