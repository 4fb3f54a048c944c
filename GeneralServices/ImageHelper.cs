/*
 * Builds and reads pixel-value histograms. GenerateHistogram groups raw per-value counts into
 * chart nodes, capping their number near 1024, and keeps their weighted sum in
 * CurrentHistogramSum. The ImageStats extensions read Min, Max and Mean, which
 * FillAggregateHistogramStats derives from the histogram. From these they pick a bit depth, map
 * 16-bit data into 8 bits, set contrast-stretch boundaries and compress a histogram. The
 * converters unpack byte pairs into ushorts and write 8-bit values into every fourth byte of a
 * pixel buffer.
 */
namespace GeneralServices;

public static class ImageHelper
{
    private static readonly List<int> ACCEPTABLE_BIT_DEPTHS = [8, 12, 14, 16, 32]; // ascending order

    /// <summary>
    /// Static and shared by all callers: each non-empty GenerateHistogram call resets it, then adds
    /// Quantity times PixelValue per node; null or empty input leaves the previous value.
    /// </summary>
    public static long CurrentHistogramSum { get; set; }

    public static List<ImageHistogramNode> GenerateHistogram(long[] rawValues, int bitDepth, out int maxCount, bool fillGaps = false)
    {
        var imageHistogramNodes = new List<ImageHistogramNode>();
        maxCount = 0;
        if (rawValues == null || rawValues.Length == 0)
        {
            return imageHistogramNodes;
        }

        // Example: bitDepth 12 gives 4096 values, more than 1024, so 4096 / 1024 = 4 values share
        // a node; bitDepth 8 keeps one value per node.
        int desiredHistogramSize = (int)Math.Pow(2, bitDepth);

        // cap the number of nodes at 1024
        int sumValuesPerNode = (desiredHistogramSize > 1024) ? desiredHistogramSize / 1024 : 1;

        CurrentHistogramSum = 0;
        // Starts at 1, so raw index 0 is not read. For bitDepth 12, i runs 1, 5, ..., 4089, giving
        // 1023 nodes with PixelValue 0 to 1022 over raw indices 1 to 4092; a raw array shorter
        // than that contributes zero for missing indices.
        for (int i = 1; i <= desiredHistogramSize - sumValuesPerNode - 1; i += sumValuesPerNode)
        {
            int newPixelQuantity = 0;

            for (int j = 0; j < sumValuesPerNode; j++)
            {
                if (i + j < rawValues.Length)
                {
                    newPixelQuantity += (int)rawValues[i + j];
                }
            }

            ImageHistogramNode newNode = new()
            {
                PixelValue = (ushort)(i / sumValuesPerNode),
                Quantity = newPixelQuantity
            };

            if (newNode.Quantity > maxCount && i < desiredHistogramSize)
            {
                maxCount = newNode.Quantity;
            }

            CurrentHistogramSum += newNode.Quantity * newNode.PixelValue;

            imageHistogramNodes.Add(newNode);
        }

        if (fillGaps)
        {
            // 0 doubles as "not found" for both markers, so a filled node at index 0 never starts
            // a gap, and empty nodes before the first or after the last filled node stay zero.
            int startOfGap = 0, endOfGap = 0;
            for (int i = 0; i < imageHistogramNodes.Count; i++)
            {
                if (startOfGap == 0)
                {
                    if (imageHistogramNodes[i].Quantity > 0)
                    {
                        startOfGap = i;
                    }
                }

                if (startOfGap > 0)
                {
                    for (int j = startOfGap + 1; j < imageHistogramNodes.Count; j++)
                    {
                        if (imageHistogramNodes[j].Quantity > 0)
                        {
                            endOfGap = j;
                            break;
                        }
                    }
                }

                if (startOfGap > 0 && endOfGap > startOfGap + 1)
                {
                    double rise = imageHistogramNodes[endOfGap].Quantity - imageHistogramNodes[startOfGap].Quantity;
                    int minQuantity = rise >= 0 ? Math.Min(imageHistogramNodes[endOfGap].Quantity, imageHistogramNodes[startOfGap].Quantity) : Math.Max(imageHistogramNodes[endOfGap].Quantity, imageHistogramNodes[startOfGap].Quantity);

                    for (int j = startOfGap + 1; j < endOfGap; j++)
                    {
                        // Example: start node 10 at index 5 and end node 30 at index 9 give rise
                        // 20, filling indices 6, 7, 8 with 10 + 20/4 = 15, 10 + 20/3 ≈ 17 and 10 +
                        // 20/2 = 20; a fall from 30 to 10 gives 25, 23 and 20.
                        var newVal = minQuantity + (rise / (endOfGap + 1 - j));
                        imageHistogramNodes[j].Quantity = (int)Math.Round(newVal, 0);
                    }
                }

                if (endOfGap > 0 && startOfGap > 0)
                {
                    // After the loop's increment the scan resumes at the end node, which then
                    // starts the next gap.
                    i = endOfGap - 1;
                }

                startOfGap = endOfGap = 0;

            }
        }
        return imageHistogramNodes;
    }







    public static void FillAggregateHistogramStats(this ImageStats imageStats)
    {
        long sum = 0;
        var foundMin = false;
        for (int j = 0; j < imageStats.Histogram.Length; j++)
        {
            if (!foundMin && imageStats.Histogram[j] >= 1)
            {
                foundMin = true;
                imageStats.Min = j;
            }

            if (foundMin && imageStats.Histogram[j] >= 1)
            {
                imageStats.Max = j;
            }

            sum += imageStats.Histogram[j] * j;
        }


        var totalHistPix = imageStats.Histogram.Sum();
        // Mean is the count-weighted average index, truncated by long division: count 1 at index 2
        // and 3 at index 5 give 17 / 4 = 4. An all-zero histogram gives Mean 0 and leaves Min and
        // Max as they were.
        imageStats.Mean = totalHistPix > 0 ? sum / totalHistPix : 0;
    }

    public static int GetPixelDepth(this ImageStats imageStats)
    {
        var bitDepth = 12;
        // Starts at 12, so 8 is never returned. Max 5000 rejects 12 (top 4095) and 13 (not listed)
        // and returns 14; Max 70000 climbs to 32.
        while ((imageStats.Max > Math.Pow(2, bitDepth) - 1 ||
                !ACCEPTABLE_BIT_DEPTHS.Contains(bitDepth)) &&
               bitDepth < ACCEPTABLE_BIT_DEPTHS.Max())
        {
            ++bitDepth;
        }

        return bitDepth;
    }

    public static double GetMidValue(this ImageStats imageStats)
    {
        // The halving is integer division before the result becomes double: Min 3, Max 8 gives 5 /
        // 2 = 2, plus 3, so 5.
        return (imageStats.Max - imageStats.Min) / 2 + imageStats.Min;
    }

    public static bool Is16bitTightRange(this ImageStats imageStats)
    {
        return imageStats.Max - imageStats.Min < 255;
    }

    public static double Get8bitScaleFactor(this ImageStats imageStats)
    {
        return GetCompressedScaleFactor(imageStats, 255);
    }

    public static double GetCompressedScaleFactor(this ImageStats imageStats, int size)
    {
        // Example: Min 1000, Max 1510 with size 255 gives 0.5. When Max equals Min the double
        // division yields infinity instead of throwing.
        return size / (double)(imageStats.Max - imageStats.Min);
    }

    /// <summary>
    /// Reads Min, Max and Mean from imageStats, so they must match the histogram. A trimPercentage
    /// of zero or more narrows the range inward from Min and Max; a negative one widens it outward
    /// from the outermost non-empty bins. Results come back through the ref boundaries.
    /// </summary>
    public static void Autostretch(this ImageStats imageStats, ref double startingBoundary, ref double endingBoundary, double trimPercentage, int bitScale = 0)
    {
        long histogramLeftVisibleHalf = 0;
        long histogramRightVisibleHalf = 0;
        long histogramNonZeroSum = 0;
        int trimLeftCounter = 0;
        int trimRightCounter = 0;
        int minNonZeroPixel = Int32.MaxValue;
        int maxNonZeroPixel = Int32.MinValue;

        for (int i = 0; i < imageStats.Histogram.Length; i++)
        {
            if (imageStats.Histogram[i] > 0 && i < minNonZeroPixel)
            {
                minNonZeroPixel = i;
            }

            if (imageStats.Histogram[i] > 0 && i > maxNonZeroPixel)
            {
                maxNonZeroPixel = i;
            }

            if (i <= imageStats.Mean)
            {
                histogramLeftVisibleHalf += imageStats.Histogram[i];
            }
            else
            {
                histogramRightVisibleHalf += imageStats.Histogram[i];
            }

            histogramNonZeroSum += imageStats.Histogram[i];
        }

        //Calculate pixel volume percentages on either side of the mean. If the mean is 1, then one side is 100% of the pixels, other side is zero
        var lowValuedPixelsNormalized = histogramLeftVisibleHalf / (double)histogramNonZeroSum;    //percentage of those pixels less than the mean
        var highValuedPixelsNormalized = histogramRightVisibleHalf / (double)histogramNonZeroSum;  //percentage of those pixels more than the mean

        //calculate a "difference" between each side and the mean. this will basically just return 0 for any perfectly centered value around the mean, so 20-40-20 would return 0
        var valuesLeft = lowValuedPixelsNormalized - highValuedPixelsNormalized;
        var valuesRight = highValuedPixelsNormalized - lowValuedPixelsNormalized;

        //Now, we specify either a percentage of "lower" luminance values to trim (0-100) or a percentage of "upper" luminance values to trim (0 to -100)
        //Calculate if that specific trim percentage is more on the high side or the low side of the mean
        double percentLeftOfMean = 0;
        double percentRightOfMean = 0;
        double normalizedPercentage = trimPercentage / 100;
        // The heavier side is trimmed first. Example: 70% of pixels at or below Mean and 30% above
        // gives a difference of 0.4; a 10% trim comes entirely off the left, while a 60% trim
        // takes 0.4 + 0.1 = 0.5 from the left and 0.1 from the right.
        if (valuesLeft > 0)
        {
            if (normalizedPercentage > 0 && valuesLeft > normalizedPercentage)
            {
                percentLeftOfMean = normalizedPercentage;
            }
            else
            {
                percentLeftOfMean = valuesLeft;
                percentLeftOfMean += (normalizedPercentage - valuesLeft) / 2;
                percentRightOfMean = (normalizedPercentage - valuesLeft) / 2;
            }
        }
        else
        {
            if (normalizedPercentage > 0 && valuesRight > normalizedPercentage)
            {
                percentRightOfMean = normalizedPercentage;
            }
            else
            {
                percentRightOfMean = valuesRight;
                percentRightOfMean += (normalizedPercentage - valuesRight) / 2;
                percentLeftOfMean = (normalizedPercentage - valuesRight) / 2;
            }
        }

        var leftOfMeanPixelVolume = histogramNonZeroSum * percentLeftOfMean;
        var rightOfMeanPixelVolume = histogramNonZeroSum * percentRightOfMean;

        if (normalizedPercentage >= 0)
        {
            // Each pass removes a whole bin per side still owing volume, so a boundary can pass
            // the exact count: Min 100 with bins of 50 and 80 and a volume of 100 stops two bins
            // in, at 102.
            while (leftOfMeanPixelVolume > 0 || rightOfMeanPixelVolume > 0)
            {
                if (leftOfMeanPixelVolume > 0)
                {
                    if (imageStats.Min + trimLeftCounter < imageStats.Histogram.Length)
                    {
                        leftOfMeanPixelVolume -= (int)imageStats.Histogram[imageStats.Min + trimLeftCounter++];
                    }
                    else
                    {
                        leftOfMeanPixelVolume = 0;
                    }
                }

                if (rightOfMeanPixelVolume > 0)
                {
                    if (imageStats.Max - trimRightCounter >= 0 && imageStats.Max - trimRightCounter < imageStats.Histogram.Length)
                    {
                        rightOfMeanPixelVolume -= (int)imageStats.Histogram[imageStats.Max - trimRightCounter++];
                    }
                    else
                    {
                        rightOfMeanPixelVolume = 0;
                    }
                }
            }

            // bitScale shifts the bin index back to the image's value range, e.g. 102 << 4 = 1632;
            // the negative branch below does not apply it.
            startingBoundary = (imageStats.Min + trimLeftCounter) << bitScale;
            endingBoundary = (imageStats.Max - trimRightCounter) << bitScale;
        }
        else
        {
            // Example at -50%: lowest non-empty bin 100 becomes 50, and highest bin 3000 in a
            // 16385-bin histogram moves half of the remaining 13384 bins outward, to 9692.
            startingBoundary = minNonZeroPixel - (int)(minNonZeroPixel * Math.Abs(normalizedPercentage));
            double diff = imageStats.Histogram.Length - 1 - maxNonZeroPixel;
            endingBoundary = maxNonZeroPixel + (int)(diff * Math.Abs(normalizedPercentage));
        }

        if (startingBoundary < 0)
        {
            startingBoundary = 0;
        }

        if (endingBoundary > imageStats.Histogram.Length)
        {
            endingBoundary = imageStats.Histogram.Length;
        }
    }

    public static long[] ConvertImageByteDataToUShortHistogram(this byte[] rawImageData, ref ushort[] adjustedArray, int histogramSize)
    {
        var histoBins = new long[histogramSize];
        int byteCounter = 0;
        int shortCounter = 0;

        //We iterate by 2 since we are really creating shorts based on byte pairs - because PNM uses big Endian (backwards!?)
        while (byteCounter < rawImageData.Length)
        {
            // Expects an even byte count and an adjustedArray of at least half that length. The
            // second byte is the high byte: 0x34, 0x12 gives 0x1234. Values at or above
            // histogramSize count in the last bin.
            ushort fullShort = (ushort)((rawImageData[byteCounter + 1] << 8) | rawImageData[byteCounter]);
            adjustedArray[shortCounter] = fullShort;
            histoBins[Math.Min(histogramSize - 1, fullShort)]++;
            byteCounter += 2;
            ++shortCounter;
        }

        return histoBins;
    }

    /// <summary>
    /// Centres the original range on 128 and scales it to 8 bits, then rebuilds newStats. Example:
    /// Min 1000, Max 1510 gives mid 1255 and scale 0.5, so 1000 maps to 0 and 1510 to 255, which
    /// the 255-bin histogram counts in bin 254.
    /// </summary>
    public static void GenerateScaled8bitImageData(this ushort[] originalImageArray, ref byte[] rgbArray, ref ImageStats newStats, ImageStats originalStats)
    {
        double midValue = GetMidValue(originalStats);
        double scaleFactor = Get8bitScaleFactor(originalStats);

        newStats.Histogram = new long[255];

        for (int i = 0, j = 0; i < originalImageArray.Length; i++, j += 4)
        {
            rgbArray[j] = (byte)(128 - (midValue - originalImageArray[i]) * scaleFactor);
            if (newStats != null && newStats.Histogram.Length > 1)
            {
                newStats.Histogram[Math.Min(newStats.Histogram.Length - 1, rgbArray[j])]++;
            }
        }

        FillAggregateHistogramStats(newStats);
    }

    public static void FillCompressedHistogramFromStats(this ImageStats target, ImageStats source)
    {
        if (target.Histogram.Length > source.Histogram.Length)
        {
            throw new Exception("Error trying to compress Histogram. Target size is larger than the source");
        }

        // A source span that fits in the target keeps one bin per value, centred on 128; a wider
        // span rescales the whole source length. Counts are added to whatever target already
        // holds.
        bool directCopy = (source.Max - source.Min) < target.Histogram.Length;

        double scaleFactor = target.Histogram.Length / (double)source.Histogram.Length;
        double midValue = GetMidValue(source);

        // Example (wider span): a 16385-bin source with Min 0, Max 16000 has mid 8000 and offset
        // 8192 - 8000 = 192, so bin 0 goes to target bin 2 and bin 16000 to 252 of 256.
        double leftOffset = ((source.Histogram.Length / 2) - midValue); //source range push to right midpoint

        for (int i = source.Min; i <= source.Max; i++)
        {
            if (!directCopy)
            {
                target.Histogram[(int)((i + leftOffset) * scaleFactor)] += source.Histogram[i];
            }
            else
            {
                // Example (narrow span): Min 1000, Max 1100 gives mid 1050, so bins 1000 to 1100
                // land at 78 to 178.
                target.Histogram[Math.Min(target.Histogram.Length - 1, (int)(128 - (midValue - i)))] += source.Histogram[i];
            }
        }
        FillAggregateHistogramStats(target);
    }


    /// <summary>
    /// shift must bring values under 256, e.g. 4095 &gt;&gt; 4 = 255; anything larger keeps only
    /// its low 8 bits in the byte cast. Only every fourth byte of rgbArray is written.
    /// </summary>
    public static void Generate8bitImageData(this ushort[] originalImageArray, ref byte[] rgbArray, int shift)
    {
        for (int i = 0, j = 0; i < originalImageArray.Length; i++, j += 4)
        {
            ushort originalByteValue = (ushort)(originalImageArray[i] >> shift);
            rgbArray[j] = (byte)(originalByteValue);
        }
    }
}



public class ImageHistogramNode
{
    public ushort PixelValue { get; set; }

    public int Quantity { get; set; }
}
