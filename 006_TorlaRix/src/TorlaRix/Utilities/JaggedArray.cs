using System.Diagnostics.CodeAnalysis;

namespace TorlaRix.Utilities;

/// <summary>
/// Helpers for efficient segmented array shifting operation.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class JaggedArray
{
    public static readonly string Arg_BogusIComparer = "Arg_BogusIComparer";
    public static readonly string InvalidOperation_IComparerFailed = "InvalidOperation_IComparerFailed";

    /// <summary>
    /// Logical element k lives at sourceArray[k &gt;&gt; chunkShift][k &amp; chunkMask], so
    /// chunkMask must equal (1 &lt;&lt; chunkShift) - 1. For example, with chunkShift 4 (chunk size
    /// 16), index 37 is chunk 2, offset 5.
    /// </summary>
    internal static void Copy<T>(
        T[][] sourceArray, int sourceIndex, Array destinationArray, int destinationIndex, int length,
        int chunkShift, int chunkMask)
    {
        // An empty jagged array with nothing to copy returns here, since the single-chunk path
        // below would index sourceArray[0] and throw.
        if (sourceArray.Length == 0 && length == 0)
        {
            return;
        }

        int chunkSize = 1 << chunkShift;
        int sourceArrayIndex = sourceIndex >> chunkShift;
        int sourceArrayStartPosition = sourceIndex & chunkMask;

        // If we copy 1 chunk only, we fall into the first block, and copy it in a single call.
        if (length <= chunkSize - sourceArrayStartPosition)
        {
            // The whole range fits in the rest of the first chunk. For example, with chunk size 16
            // and start offset 5, up to 11 elements take this path.
            Array.Copy(sourceArray[sourceArrayIndex], sourceArrayStartPosition, destinationArray, destinationIndex, length);
            return;
        }

        // If we copy 2 or more chunks, we first copy partial first chunk, then any number of full chunks and
        // then any leftover partial end chunks if exists.
        Array.Copy(
            sourceArray[sourceArrayIndex++], sourceArrayStartPosition, destinationArray, destinationIndex, chunkSize - sourceArrayStartPosition);

        // For example, with chunk size 16, sourceIndex 37 and length 40: 11 elements come from
        // chunk 2, leaving 29. That is one full chunk (chunk 3), then 13 from chunk 4.
        destinationIndex += chunkSize - sourceArrayStartPosition;
        length -= chunkSize - sourceArrayStartPosition;

        // We now move on exactly one chunk at a time for readability and going easy on stack memory usage.
        int chunkCount = (length / chunkSize);

        for (int chunkNum = 0; chunkNum < chunkCount; chunkNum++)
        {
            Array.Copy(sourceArray[sourceArrayIndex++], 0, destinationArray, destinationIndex, chunkSize);
            destinationIndex += chunkSize;
            length -= chunkSize;
        }

        // And finally, copy any leftover bits that are smaller than a chunk.
        if (length > 0)
        {
            Array.Copy(sourceArray[sourceArrayIndex], 0, destinationArray, destinationIndex, length);
        }
    }

    /// <summary>
    /// Element-wise copy between jagged arrays with the same chunk layout. When both sides are the
    /// same array, the copy direction is chosen so overlapping elements are read before they are
    /// overwritten.
    /// </summary>
    internal static void Copy<T>(
        T[][] sourceArray, int sourceIndex, T[][] destinationArray, int destinationIndex, int length,
        int chunkShift, int chunkMask)
    {
        // Copying from the same array
        if (sourceArray == destinationArray)
        {
            // We shouldn't do a self-assignment, this is an expensive noop
            if (sourceIndex == destinationIndex)
            {
                return;
            }

            // Destination is to the right of the source, so a front-to-back copy would overwrite
            // source elements not yet read.
            if (sourceIndex < destinationIndex)
            {
                // Copying to the right, iterating from the end
                for (int i = length - 1; i >= 0; i--)
                {
                    destinationArray[(destinationIndex + i) >> chunkShift][(destinationIndex + i) & chunkMask] =
                        sourceArray[(sourceIndex + i) >> chunkShift][(sourceIndex + i) & chunkMask];
                }

                return;
            }
        }

        // Copying from source array to the dest array, or to the left, iterating from the front
        for (int i = 0; i < length; i++)
        {
            destinationArray[(destinationIndex + i) >> chunkShift][(destinationIndex + i) & chunkMask] =
                sourceArray[(sourceIndex + i) >> chunkShift][(sourceIndex + i) & chunkMask];
        }
    }

    /// <summary>
    /// Moves length elements within one jagged array, handling overlap the same way as Copy. With
    /// length 0 the end chunk computes below the begin chunk, so no fast path is taken and both
    /// loops do nothing.
    /// </summary>
    internal static void Shift<T>(T[][] array, int sourceIndex, int destinationIndex, int length, int chunkShift, int chunkMask)
    {
        // We shouldn't do a self-assignment, this is an expensive noop
        if (sourceIndex == destinationIndex)
        {
            return;
        }

        int sourceArrayBegin = sourceIndex >> chunkShift;
        int sourceArrayEnd = (sourceIndex + length - 1) >> chunkShift;

        int destinationArrayBegin = destinationIndex >> chunkShift;
        int destinationArrayEnd = ((destinationIndex + length - 1) >> chunkShift);

        // Typical case - we are self-copying data in the same chunk
        if (sourceArrayBegin == sourceArrayEnd && destinationArrayBegin == destinationArrayEnd)
        {
            // Source and destination each lie in one chunk. Array.Copy copies overlapping ranges
            // correctly even when both chunks are the same array.
            Array.Copy(array[sourceArrayBegin], sourceIndex & chunkMask, array[destinationArrayBegin],
                destinationIndex & chunkMask, length);
            return;
        }

        // Complicated stuff - the data we self-copy is spread over multiple chunks

        if (sourceIndex < destinationIndex)
        {
            // Shifting to the right, iterating backwards
            for (int i = length - 1; i >= 0; i--)
            {
                array[(destinationIndex + i) >> chunkShift][(destinationIndex + i) & chunkMask] =
                    array[(sourceIndex + i) >> chunkShift][(sourceIndex + i) & chunkMask];
            }

            return;
        }

        // Shifting to the left, iterating forwards
        for (int i = 0; i < length; i++)
        {
            array[(destinationIndex + i) >> chunkShift][(destinationIndex + i) & chunkMask] =
                array[(sourceIndex + i) >> chunkShift][(sourceIndex + i) & chunkMask];
        }
    }

    /// <summary>
    /// The range must already be sorted by the same comparer. Returns the matching index, or the
    /// bitwise complement of the insertion point when the value is absent.
    /// </summary>
    internal static int BinarySearch<T>(T[][] array, int index, int length, T value, IComparer<T> comparer, int chunkShift, int chunkMask)
    {
        comparer ??= Comparer<T>.Default;

        int lo = index;
        int hi = index + length - 1;

        while (lo <= hi)
        {
            // Halving the difference keeps lo + hi from overflowing on large ranges.
            int i = lo + ((hi - lo) >> 1);

            int c = comparer.Compare(array[i >> chunkShift][i & chunkMask], value);
            if (c == 0)
            {
                return i;
            }

            if (c < 0)
            {
                lo = i + 1;
            }
            else
            {
                hi = i - 1;
            }
        }
        // If none found, then return bitwise complement of lo (the index of next biggest element).
        return ~lo;
    }

    /// <summary>
    /// Same split as Copy: a partial first chunk, then whole chunks, then a partial last chunk.
    /// Pre-incrementing beginChunk moves past the chunk already cleared.
    /// </summary>
    internal static void Clear<T>(T[][] array, int index, int length, int chunkShift, int chunkMask)
    {
        int chunkSize = 1 << chunkShift;
        int beginChunk = index >> chunkShift;
        int beginChunkStart = index & chunkMask;

        if (length <= chunkSize - beginChunkStart)
        {
            Array.Clear(array[beginChunk], beginChunkStart, length);
            return;
        }

        Array.Clear(array[beginChunk], beginChunkStart, chunkSize - beginChunkStart);
        length -= chunkSize - beginChunkStart;

        int chunks = length / chunkSize;

        for (int i = 0; i < chunks; i++)
        {
            Array.Clear(array[++beginChunk], 0, chunkSize);
            length -= chunkSize;
        }

        if (length > 0)
        {
            Array.Clear(array[++beginChunk], 0, length);
        }
    }

    /// <summary>
    /// A null comparer falls back to Comparer&lt;T&gt;.Default. Ranges of 0 or 1 elements are
    /// already sorted.
    /// </summary>
    internal static void Sort<T>(T[][] array, int index, int length, IComparer<T> comparer, int chunkShift, int chunkMask)
    {
        comparer ??= Comparer<T>.Default;
        if (length < 2)
        {
            return;
        }

        try
        {
            QuickSort(array, index, index + length - 1, comparer, chunkShift, chunkMask);
        }
        catch (IndexOutOfRangeException e)
        {
            // An inconsistent comparer can let the partition scans run off the range; that
            // surfaces as IndexOutOfRangeException and is reported as a bad comparer.
            throw new ArgumentException(Arg_BogusIComparer, e);
        }
        catch (Exception e)
        {
            // Any other failure, including one thrown by the comparer itself, is wrapped with the
            // original as the inner exception.
            throw new InvalidOperationException(InvalidOperation_IComparerFailed, e);
        }
    }

    /// <summary>
    /// In-place quicksort over [left, right], both inclusive, using a median-of-three pivot.
    /// </summary>
    private static void QuickSort<T>(T[][] array, int left, int right, IComparer<T> comparer, int chunkShift, int chunkMask)
    {
        do
        {
            int i = left;
            int j = right;
            int middle = i + ((j - i) >> 1);
            // After these three swaps, left holds the smallest and right the largest of the three.
            // array[right] >= x stops the i scan and array[left] <= x stops the j scan, so neither
            // runs past the range for a consistent comparer.
            SwapIfGreaterWithItems(array, comparer, i, middle, chunkShift, chunkMask);
            SwapIfGreaterWithItems(array, comparer, i, j, chunkShift, chunkMask); // Swap the first, middle, and last items.
            SwapIfGreaterWithItems(array, comparer, middle, j, chunkShift, chunkMask);

            // The pivot value is copied out because swaps below may move the element stored at
            // middle.
            T x = array[middle >> chunkShift][middle & chunkMask];

            while (true)
            {
                if (comparer.Compare(array[i >> chunkShift][i & chunkMask], x) >= 0)
                {
                    while (comparer.Compare(x, array[j >> chunkShift][j & chunkMask]) < 0)
                    {
                        j--;
                    }

                    if (i > j)
                    {
                        break;
                    }

                    // When i == j the element equals the pivot, so no swap is needed, but both
                    // indices still advance.
                    if (i < j)
                    {
                        T tmp = array[i >> chunkShift][i & chunkMask];
                        array[i >> chunkShift][i & chunkMask] = array[j >> chunkShift][j & chunkMask];
                        array[j >> chunkShift][j & chunkMask] = tmp;
                    }

                    i++;
                    j--;

                    if (i > j)
                    {
                        break;
                    }
                }
                else
                {
                    i++;
                }
            }

            // Sort the smaller segment recursively.
            // Recursion stack space guarantted to be log(n) worst case.
            // Tail-call still happens for the larger one.
            if ((j - left) <= (right - i))
            {
                if (left < j)
                {
                    QuickSort(array, left, j, comparer, chunkShift, chunkMask);
                }

                left = i;
            }
            else
            {
                if (i < right)
                {
                    QuickSort(array, i, right, comparer, chunkShift, chunkMask);
                }

                right = j;
            }
        } while (left < right);
    }

    private static void SwapIfGreaterWithItems<T>(T[][] array, IComparer<T> comparer, int a, int b, int chunkShift, int chunkMask)
    {
        // Equal indices skip the comparer call entirely.
        if ((a != b) && (comparer.Compare(array[a >> chunkShift][a & chunkMask], array[b >> chunkShift][b & chunkMask]) > 0))
        {
            T tmp = array[a >> chunkShift][a & chunkMask];
            array[a >> chunkShift][a & chunkMask] = array[b >> chunkShift][b & chunkMask];
            array[b >> chunkShift][b & chunkMask] = tmp;
        }
    }
}
