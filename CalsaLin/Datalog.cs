using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using GeneralServices;

namespace CalsaLin
{
    /// <summary>
    /// A utility for keeping track of a time-series of data
    /// 
    /// Ideally, data is stored such that it is linearly ordered with respect to time. 
    /// </summary>
    public class DataLog
    {
        /// <summary>
        /// Age limit in seconds, shared by all DataLog instances. Older points are dropped on each
        /// Add.
        /// </summary>
        public static int MaxAge { get; set; } = 3600;
        public Units.Type type;
        private readonly object _pointLock = new object();
        private ObservableCollection<PointModel> _points;
        public event EventHandler DataLogUpdated;
        /// <summary>
        /// Tuned per instance by SparsifyInPlace, in 1% steps.
        /// </summary>
        public double epsilon = 0.01;

        // Instead of hard-coding the Points accessor, we can use subscribe to the change evenets of the _points collection.
        // This will allow us to recalculate the data log units when the target unit is changed (or any other update to the list.)
        // The nested nature of the subscription, will do much better than using INotifyPropertyChanged because we want to avoid
        // notification updates on each of the units.
        public ObservableCollection<PointModel> Points
        {
            // The lock covers only fetching the reference; enumeration by callers happens outside
            // it.
            get
            {
                lock (_pointLock)
                {
                    return _points;
                }
            }
        }

        /// <summary>
        /// The suggested number of points to remain in the log after a sparification operation.
        /// If non-positive, there is no recommended target.
        /// </summary>
        /// <value></value>
        public int TargetPoints { get; set; }

        /// <summary>
        /// To translate from base (ref value) to display
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private double CorrectConversionFromBase(double value)
        {
            // Value holds the base unit and Display holds this conversion. Unlisted types fall
            // back to the pressure conversion.
            return type switch
            {
                Units.Type.Pressure => Units.PressureConversionFromBase(value),
                Units.Type.Flow => Units.FlowConversionFromBase(value),
                Units.Type.Temperature => Units.TemperatureConversionFromBase(value),
                Units.Type.Volume => Units.VolumeConversionFromBase(value),
                Units.Type.Density => Units.DensityConversionFromBase(value),
                Units.Type.Viscosity => Units.ViscosityConversionFromBase(value),
                _ => Units.PressureConversionFromBase(value),
            };
        }

        public DataLog(int targetPoints, Units.Type newtype = Units.Type.Pressure)
        {
            this.type = newtype;
            this._points = new ObservableCollection<PointModel>();
            TargetPoints = targetPoints;
        }

        /// <summary>
        /// Recorded new double sensor value in DataLog
        /// </summary>
        /// <param name="newVal"></param>
        public void Add(double newVal)
        {
            // NaN readings are dropped without a log entry.
            if (double.IsNaN(newVal))
            {
                return;
            }

            lock (_pointLock)
            {
                if(_points == null)
                    _points = new ObservableCollection<PointModel>();
                     

                // Little hack to avoid complications, clear log if first point is zero and new point is not. This avoids the confusion between actual zero and uninitialized.
                if (_points.Any()) 
                {
                    // If the first point's Display no longer matches the current conversion, the
                    // units have changed, and all points are reconverted.
                    if (_points.First().Value != 0)
                    {
                        if (_points.First().Display != CorrectConversionFromBase(_points.First().Value))
                        {
                            RecalculateUnits();
                        }
                    } 
                    else
                    {
                        // With leading zeros, the search looks for the first non-zero point. Only
                        // a single leading zero is removed; longer zero runs are kept.
                        for (int i = 0; i < _points.Count; i++)
                        {
                            if (_points[i].Value != 0)
                            {
                                if(i == 1) // if the first non-zero point was actually #2, then the first point is the glitchy one expect it.
                                {
                                    _points.RemoveAt(0);
                                    AuditLogger.Info("Removed the first point because it was zero and the second was not.", "GENERAL");
                                    // Stepping back keeps i on the former second point, which is
                                    // now at index 0.
                                    i--;
                                }

                                if (_points[i].Display != CorrectConversionFromBase(_points[i].Value))
                                {
                                    // Reconversion starts at the first non-zero point, so leading
                                    // zeros keep their old Display.
                                    RecalculateUnits(i);
                                }
                                break;
                            }
                            
                        }
                    }
                    
                    

                }

                // Trimming stops at the first point young enough, so it relies on points being in
                // time order.
                while (_points.Count > 0 && _points.First().Date < DateTime.Now - TimeSpan.FromSeconds(MaxAge))
                {
                    _points.RemoveAt(0);
                }

                PointModel pt = new()
                {
                    Value = newVal,
                    Display = CorrectConversionFromBase(newVal),
                    Date = DateTime.Now
                };

                _points.Add(pt);

                // Only sparsify every 50 points. the naive algorithm is O(n^2), which ultimately means we want to sparsify at greater intervals as we accumulate more points
                if (_points.Count % 50 == 0 && _points.Count > TargetPoints)
                {
                    try
                    {
                        SparsifyInPlace(_points);
                    } catch(Exception ex)
                    {
                        // A thinning error is only logged; the new point stays added.
                        ErrorLogger.Error("Error in sparsifying", ex, "SYSTEM", true);
                    }
                }
            }            
    
        }


        internal void RecalculateUnits(int firstNonZeroHint = 0)
        {
            lock (_pointLock)
            {
                // Each stale point is re-added at the end with a fresh Display, and the original
                // is removed. i does not advance because removal shifts the next point into slot
                // i. [a,b,c] becomes [a',b',c'] in the same order. The loop stops at the first
                // point that already matches.
                for (int i = firstNonZeroHint; i < _points.Count && _points[i].Display != CorrectConversionFromBase(_points[i].Value); )
                {
                    _points.Add(new PointModel
                    {
                        Value = _points[i].Value,
                        Display = CorrectConversionFromBase(_points[i].Value),
                        Date = _points[i].Date
                    });
                    _points.RemoveAt(i);
                }

                // Raised while the lock is still held.
                DataLogUpdated?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Sparse method wrapper that recalculates sparsification epsilon if the point log grows too large. Fires DataLogUpdated event if log is updated.
        /// </summary>
        /// <param name="points">ReferenceIn out points</param>
        private void SparsifyInPlace(ObservableCollection<PointModel> points)
        {
            if (points.Count <= TargetPoints) return;

            double firstTime = HALib.UnixTime(points[0].Date);
            double lastTime = HALib.UnixTime(points[^1].Date);
            double timespan = lastTime - firstTime;

            // Spacing is half of the span per target point. A span of 3600 with TargetPoints 200
            // gives 36, in the units HALib.UnixTime returns.
            double desiredspacing = timespan / (TargetPoints / 2d);

            var sparse = DouglasPeucker(points, epsilon, desiredspacing);

            // Adjustment strategy: Epsilon is just a number that adjusts the perceived error of a given operation. We consider
            // our current appproxmiation as too sparse if we have less than the target. 

            if (sparse.Count < TargetPoints) // Too expensive, we need more points
            {
                epsilon /= 1.01; // making epsilon smaller will increase the chance of secondary recursive calls happening in the algorithm
            }
            else if (sparse.Count > TargetPoints * 2) // not expensive enough, we have too many points
            {
                epsilon *= 1.01;
            }
            else
            {
                // Let's remove out of window points, and then
                var set = new HashSet<PointModel>(sparse, ReferenceEqualityComparer.Instance);

                // Walking backwards keeps the indices of unvisited points valid while removing.
                for (int i = points.Count - 1; i >= 0; i--)
                {
                    if (!set.Contains(points[i]))
                    {
                        points.RemoveAt(i);
                    }
                }
            }
            // Raised even when only epsilon changed.
            DataLogUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Sparfies a set of poitns by removing redundant (statistically insiginficant) data points. 
        /// </summary>
        /// <param name="points">Set to reduce (alters in place)</param>
        [Obsolete("Use SparsifyInPlace instead to preserve bindings")]
        public Collection<PointModel> Sparsify(Collection<PointModel> points)
        {
            if (points.Count > TargetPoints)
            {
                double firstTime = HALib.UnixTime(points[0].Date);
                double lastTime = HALib.UnixTime(points[^1].Date);
                double timespan = lastTime - firstTime;

                double desiredspacing = timespan / (TargetPoints / 2d);

                var sparse = DouglasPeucker(points, epsilon, desiredspacing);

                // Adjustment strategy: Epsilon is just a number that adjusts the perceived error of a given operation. We consider
                // our current appproxmiation as too sparse if we have less than the target. 

                if (sparse.Count < TargetPoints) // Too expensive, we need more points
                {
                    epsilon /= 1.01; // making epsilon smaller will increase the chance of secondary recursive calls happening in the algorithm
                } else if (sparse.Count > TargetPoints *2) // not expensive enough, we have too many points
                {
                    epsilon *= 1.01;
                } else
                {
                    // Let's remove out of window points, and then
                    for(int i = 0; i < points.Count; i++)
                    {
                        while(i < points.Count && i < sparse.Count && points[i] != sparse[i])
                        {
                            points.Remove(points[i]);
                        }
                    }
                }
            }
            DataLogUpdated?.Invoke(this, new EventArgs());
            return points;
        }

        /// <summary>
        /// The Douglas Peucker Algorithm is used to Sparsify the input list of points.
        /// </summary>
        /// <param name="points">The list of points that need to be sparsified</param>
        public static Collection<PointModel> DouglasPeucker(Collection<PointModel> points, double epsilon, double targetSpacing = 1)
        {
            double dmax = 0;
            int index = 0;
            int end = points.Count - 1;
            double tstart, tend;
            // Find the point with the maximum distance

            for (int i = 1; i < end; i++)
            {
                double d = PerpendicularDistance(points[i], points[0], points[end]);
                if (d > dmax)
                {
                    index = i;
                    dmax = d;
                }
            }

            tstart = HALib.UnixTime(points[0].Date);
            tend = HALib.UnixTime(points[end].Date);
            // The Kanonical rule here would be to measure the distance via
            // d = Abs( (xmax - xmin)*(ymin - y_0) - (xmin - x_0)(ymax - y))/sqrt((xmax - xmin)^2 - (ymax - ymin)^2)

            // Here, however, we don't have source points. We are evaluating distances in a subsequence of points in
            // an already-sparity set, so it's safe to assume then that distance of two consecutive points based on our
            // current algorithm's rejection criteria.

            Collection<PointModel> result = new Collection<PointModel>();



            // Flatten the tree of maybe-deletes into a slice.
            if (dmax > epsilon)
            {
                // Recursive call is easy.
                Collection<PointModel> split1 = new Collection<PointModel>();
                Collection<PointModel> split2 = new Collection<PointModel>();

                // The split point goes into both halves.
                for (int i = 0; i <= end; i++)
                {
                    if (i <= index)
                    {
                        split1.Add(points[i]);
                    }

                    if (i >= index)
                    {
                        split2.Add(points[i]);
                    }
                }

                Collection<PointModel> result1 = DouglasPeucker(split1, epsilon, targetSpacing);
                Collection<PointModel> result2 = DouglasPeucker(split2, epsilon, targetSpacing);

                // The last point of result1 is the split point, which is also the first point of
                // result2. Skipping it keeps the point only once.
                for (int i = 0; i < result1.Count - 1; i++)
                {
                    result.Add(result1[i]);
                }

                for (int i = 0; i < result2.Count; i++)
                {
                    result.Add(result2[i]);
                }
            }
            else
            {
                result.Add(points[0]);
                result.Add(points[end]);


                // A flat segment longer than targetSpacing is kept whole. With spacing 36, a flat
                // stretch spanning 100 keeps all its points.
                if (tend - tstart > targetSpacing)
                {
                    return points;
                }
            }

            return result;
        }

        private static double PerpendicularDistance(PointModel point, PointModel linestart, PointModel lineend)
        {
            // X = time and Y = Pressure/Flow
            double pointx = HALib.UnixTime(point.Date);
            double linestartx = HALib.UnixTime(linestart.Date);
            double lineendx = HALib.UnixTime(lineend.Date);

            double pointy = point.Value;
            double linestarty = linestart.Value;
            double lineendy = lineend.Value;

            // This is the distance from the point to the line through the endpoints, with time on
            // x and base-unit Value on y. Line (0,0)–(10,0) and point (5,2) give |−10·2|/10 = 2.
            // Epsilon is therefore in these mixed time/value units.
            return Math.Abs((lineendy - linestarty) * pointx - (lineendx - linestartx) * pointy + lineendx * linestarty - lineendy * linestartx) /
                   Math.Sqrt((lineendy - linestarty) * (lineendy - linestarty) + (lineendx - linestartx) * (lineendx - linestartx));
        }

        public void Reset()
        {
            lock (_pointLock)
            {
                // No DataLogUpdated is raised; the collection raises its own Reset notification.
                _points.Clear();
            }
        }

        /// <summary>
        /// A record compares by value, so identity checks need ReferenceEqualityComparer.
        /// </summary>
        public record PointModel
        {
            public DateTime Date { get; set; }
            public double unixtime;
            public double Value { get; set; }
            public double Display { get; set; }

        }
    }
}
