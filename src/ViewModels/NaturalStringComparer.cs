/*
 * Orders strings so that runs of digits compare by their numeric value and all other characters
 * compare one by one, ignoring case. The extension method hands back this same comparison as an
 * IComparer for sorting APIs.
 */
namespace Talrovik.ViewModels;

public static class StringComparerExtensions
{
    public static IComparer<string> WithNaturalSort(this StringComparer comparer)
    {
        return Comparer<string>.Create((x, y) => NaturalStringComparer.Compare(x, y));
    }
}

public static class NaturalStringComparer
{
    public static int Compare(string x, string y)
    {
        // A null string sorts before any non-null string, and two nulls are equal.
        if (x == null && y == null)
            return 0;
        if (x == null)
            return -1;
        if (y == null)
            return 1;

        int xIndex = 0, yIndex = 0;
        while (xIndex < x.Length && yIndex < y.Length)
        {
            // When both sides are at a digit, whole digit runs are compared as numbers: "file2" vs
            // "file10" compares 2 with 10, so "file2" sorts first.
            if (char.IsDigit(x[xIndex]) && char.IsDigit(y[yIndex]))
            {
                long xNum = GetNumber(x, ref xIndex);
                long yNum = GetNumber(y, ref yIndex);

                int diff = xNum.CompareTo(yNum);
                if (diff != 0)
                   return diff;
            }
            else
            {
                int diff = (char.ToLowerInvariant(x[xIndex])).CompareTo(char.ToLowerInvariant(y[yIndex]));
                if (diff != 0)
                    return diff;
                xIndex++;
                yIndex++;
            }
        }

        // When all compared parts are equal, the shorter string comes first: "a1" vs "a01" both
        // read 1, then length 2 < 3 puts "a1" first.
        return x.Length.CompareTo(y.Length);
    }

    private static long GetNumber(string str, ref int index)
    {
        long n = 0;
        while (index < str.Length && char.IsDigit(str[index]))
        {
            // Builds the value digit by digit and leaves index on the first non-digit, so the
            // caller carries on from there.
            n = n * 10 + (str[index] - '0');
            index++;
        }
        return n;
    }
}
