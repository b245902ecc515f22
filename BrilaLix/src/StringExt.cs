/*
 * Static string helpers: a bounds-checked character lookup and an extension method that forwards
 * to String.IsNullOrWhiteSpace.
 */
using System;

public static class StringExt
{
    public static char ElementAt(String input, int index)
    {
        if (index < input.Length)
            return input[index];
        else
            throw new IndexOutOfRangeException();
    }

    public static bool IsNullOrWhiteSpace(this String input)
    {
        return String.IsNullOrWhiteSpace(input);
    }
}
