using System.Collections.Concurrent;

namespace GeneralServices;

/// <summary>
/// Holds at most the size given to the constructor and drops the oldest items once it is exceeded.
/// A size of zero or less leaves the queue empty after every Enqueue.
/// </summary>
public class FixedSizeConcurrentQueue<T>
{
    private int _currentCount;
    private int _maxSize;

    private ConcurrentQueue<T> _values = new ConcurrentQueue<T>();

    public FixedSizeConcurrentQueue(int size)
    {
        _maxSize = size;
    }

    public int Count => _currentCount;

    public void Enqueue(T value)
    {
        _values.Enqueue(value);
        Interlocked.Increment(ref _currentCount);

        lock (_values)
        {
            // Trims from the front until the count is back within the limit. With size 3,
            // enqueueing 1, 2, 3, 4 leaves 2, 3, 4.
            while (_currentCount > _maxSize)
            {
                _values.TryDequeue(out _);
                Interlocked.Decrement(ref _currentCount);
            }
        }
    }

    public bool TryDequeue(out T value)
    {
        if (_values.TryDequeue(out value))
        {
            Interlocked.Decrement(ref _currentCount);
            return true;
        }

        return false;
    }

    public void Clear()
    {
        _values = new ConcurrentQueue<T>();
        Interlocked.Exchange(ref _currentCount, 0);
    }

    /// <summary>
    ///     Calculates the average of elements in the queue
    ///     This function is only valid if the type is numeric
    /// </summary>
    public double Average()
    {
        if ((_currentCount == 0) || !SystemHelper.NumericTypes.Contains(typeof(T)))
        {
            return 0;
        }

        return _values.Average(x => Convert.ToDouble(x));
    }

    /// <summary>
    ///     Calculates the standard deviation of all elements present in the queue
    ///     This function is only valid if the type of each element is numeric
    /// </summary>
    public double StdDev()
    {
        if ((_currentCount == 0) || !SystemHelper.NumericTypes.Contains(typeof(T)))
        {
            return 0;
        }

        var avg = Average();
        // Population deviation: divides by the item count, not count minus one. For 2 and 4 the
        // average is 3 and the result is 1.
        return Math.Sqrt(_values.Sum(x => Math.Pow(Convert.ToDouble(x) - avg, 2)) / _values.Count);
    }
}
